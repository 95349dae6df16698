/*
 * Gives LogonUI a credential-provider object with default answers. Subclasses supply the field
 * view through GetView and credentials through CreateCredential, and override the methods that
 * report E_NOTIMPL. Advise must come first: it stores the events callback with an extra COM
 * reference, keeps the advise context and builds View, which the field-descriptor methods read
 * without a null check. OnCredentialsProvided uses the stored callback to tell LogonUI that
 * credentials changed, and UnAdvise drops the callback. logger is never assigned here, so
 * subclasses set it; most calls tolerate null but SetUserArray does not.
 */
using log4net;
using CredProvider.NET.Interop2;
using Misaria.NorteRel.Common.CredentialProvider.View;
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Misaria.NorteRel.CredentialProvider.Common
{
    /// <summary>
    /// Credential Provider Base.
    /// </summary>
    public abstract class CredentialProviderBase : ICredentialProviderUIntPtr, ICredentialProviderSetUserArray
    {
        /// <summary>
        /// logger.
        /// </summary>
        protected ILog logger;

        /// <summary>
        /// View取得.
        /// </summary>
        /// <returns>CredentialView.</returns>
        public abstract CredentialView GetView();

        /// <summary>
        /// Credential生成.
        /// </summary>
        /// <param name="dwIndex">dwIndex.</param>
        /// <returns>Credential.</returns>
        public abstract ICredentialProviderCredential CreateCredential(uint dwIndex);

        /// <summary>
        /// CredentialView.
        /// </summary>
        public CredentialView View
        {
            get;
            set;
        }

        /// <summary>
        /// CredentialProviderEvents.
        /// </summary>
        public ICredentialProviderEventsUint Events
        {
            get;
            set;
        }

        /// <summary>
        /// Context.
        /// </summary>
        public UIntPtr Context
        {
            get;
            set;
        }

        /// <summary>
        /// This constructor is called by an inherited class.
        /// </summary>
        public CredentialProviderBase()
        {
            // Logger.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Conf\\Log4net.Config.xml"));

            // 初期化.
            this.View = null;
            // Events and Context stay empty until Advise; OnCredentialsProvided does nothing while
            // Events is null.
            this.Events = null;
            this.Context = UIntPtr.Zero;
        }


        /// <summary>
        /// SetUsageScenario method.
        /// </summary>
        /// <param name="cpus">cpus.</param>
        /// <param name="dwFlags">dwFlags.</param>
        /// <returns>Result.</returns>
        public virtual int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            // E_NOTIMPL here tells LogonUI the scenario is unsupported, so a subclass must
            // override this for the provider to appear at all.
            logger?.Warn("Start SetUsageScenario.(Not impl)");
            return Constants.HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// SetSerialization.
        /// </summary>
        /// <param name="pcpcs">pcpcs.</param>
        /// <returns>Result.</returns>
        public virtual int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            // Any incoming serialization is accepted without being read.
            logger?.Debug("Start SetSerialization.(S_OK)");
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Advise method. Called to receive notifications from LogonUI.
        /// </summary>
        /// <param name="pcpe">Callback interface.</param>
        /// <param name="upAdviseContext">Callback context.</param>
        /// <returns>Result.</returns>
        public virtual int Advise(ICredentialProviderEventsUint pcpe, UIntPtr upAdviseContext)
        {
            logger?.Debug("Start Advice.");
            // Advising again with the same callback changes nothing, so its reference count,
            // Context and View are kept.
            if (this.Events != pcpe)
            {
                // Release current callback interface if we haven't already.
                logger?.Debug("Set Events.");
                if (this.Events != null)
                {
                    logger?.Debug("Release current Events.");
                    // Drops the reference taken when the previous callback was stored.
                    Marshal.Release(Marshal.GetIUnknownForObject(this.Events));
                }

                this.Events = pcpe;
                // The added reference keeps the callback alive while it is stored; UnAdvise, or
                // the next Advise with another callback, releases it.
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpe));
                this.Context = upAdviseContext;
                // View is rebuilt whenever a different callback arrives.
                this.View = GetView();
            }

            logger?.Debug("Finish Advice.");
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// OnCredentialsProvided.
        /// </summary>
        public virtual void OnCredentialsProvided()
        {
            logger?.Debug("Start OnCredentialsProvided.");
            if (Events != null)
            {
                logger?.Debug("Call CredentialsChanged.");
                // LogonUI reacts by enumerating the credentials again; the context passed is the
                // one received in Advise.
                this.Events.CredentialsChanged(this.Context);
            }

            logger?.Debug("Finish OnCredentialsProvided.");
        }

        /// <summary>
        /// UnAdvise method. Called by LogonUI when the provider is deactivated
        /// It is here that the CPU will usually release the callback interface.
        /// </summary>
        /// <returns>Result.</returns>
        public virtual int UnAdvise()
        {
            logger?.Debug("Start UnAdvise.");
            if (this.Events != null)
            {
                // Context and View are left as they are.
                Marshal.Release(Marshal.GetIUnknownForObject(this.Events));
                this.Events = null;
            }

            logger?.Debug("Finish UnAdvise.");
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// GetFieldDescriptorCount.
        /// </summary>
        /// <param name="pdwCount">count.</param>
        /// <returns>Result.</returns>
        public virtual int GetFieldDescriptorCount(out uint pdwCount)
        {
            logger?.Debug("Start GetFieldDescriptorCount.");
            // Throws if View is still null, that is, before Advise.
            pdwCount = (uint)this.View.DescriptorCount;
            logger?.Debug("Finish GetFieldDescriptorCount. pdwCount:" + pdwCount.ToString());
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// GetFieldDescriptorAt.
        /// </summary>
        /// <param name="dwIndex">Index.</param>
        /// <param name="ppcpfd">Descriptor.</param>
        /// <returns>Result.</returns>
        public virtual int GetFieldDescriptorAt(uint dwIndex, [Out]IntPtr ppcpfd)
        {
            logger?.Debug("Start GetFieldDescriptorAt. dwIndex:" + dwIndex.ToString());
            // GetField writes the descriptor through ppcpfd; a false result is reported as
            // E_INVALIDARG.
            if (this.View.GetField((int)dwIndex, ppcpfd))
            {
                logger?.Debug("Finish GetFieldDescriptorAt.(S_OK)");
                return Constants.HRESULT.S_OK;
            }

            logger?.Debug("Finish GetFieldDescriptorAt.(E_INVALIDARG)");
            return Constants.HRESULT.E_INVALIDARG;
        }

        /// <summary>
        /// GetCredentialCount.
        /// </summary>
        /// <param name="pdwCount">pdwCount.</param>
        /// <param name="pdwDefault">pdwDefault.</param>
        /// <param name="pbAutoLogonWithDefault">pbAutoLogonWithDefault.</param>
        /// <returns>Result.</returns>
        public virtual int GetCredentialCount(
            out uint pdwCount,
            out uint pdwDefault,
            out int pbAutoLogonWithDefault)
        {
            logger?.Debug("Start GetCredentialCount.(Not impl)");
            pdwCount = 0;
            pdwDefault = 0;
            // The base reports no credentials, a zero default and no auto-logon, along with
            // E_NOTIMPL.
            pbAutoLogonWithDefault = 0;

            return Constants.HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// GetCredentialAt.
        /// </summary>
        /// <param name="dwIndex">dwIndex.</param>
        /// <param name="ppcpc">ppcpc.</param>
        /// <returns>Result.</returns>
        public virtual int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            ppcpc = null;
            // Subclasses override this to hand out the credential for each index; the base returns
            // null.
            return Constants.HRESULT.E_NOTIMPL;
        }


        /// <summary>
        /// SetUserArray.
        /// </summary>
        /// <param name="users">users.</param>
        /// <returns>Result.</returns>
        public virtual int SetUserArray(ICredentialProviderUserArray users)
        {
            // logger is used without a null check here, so it must be set before LogonUI calls
            // this.
            logger.Debug("start SetUserArray(Base).");

            // ユーザー配列の取得.
            uint count = 0;
            // The array's HRESULTs are not checked; the method returns S_OK whatever they report.
            users.GetCount(out count);
            logger.Debug("users.count:" + count.ToString());
            CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS options;
            users.GetAccountOptions(out options);
            for (uint i = 0; i < count; i++)
            {
                ICredentialProviderUser user;
                users.GetAt(i, out user);
                Guid prov;
                user.GetProviderID(out prov);
                string sid;
                user.GetSid(out sid);
            }

            logger.Debug("finish SetUserArray(Base).");

            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// 最後にログオンしたユーザ名の表示を行わないか.
        /// </summary>
        /// <returns>true:True / false:False</returns>
        public bool GetDontDisplayLastUserNameStatus()
        {
            int dontDisplayLastUserNameStatus = 0;
            using (RegistryKey registrykey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", false))
            {
                // A missing value reads as 0, giving false, and any nonzero DWORD gives true. A
                // value of another type makes the int cast throw, and a missing key leaves
                // registrykey null.
                dontDisplayLastUserNameStatus = (int)registrykey.GetValue("dontdisplaylastusername", 0);
            }

            return dontDisplayLastUserNameStatus != 0;
        }
    }
}
