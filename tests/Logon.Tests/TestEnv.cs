using CredProvider.NET.Interop2;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Wcf;
using Misaria.Norterel.FidoStandalone.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The service, its data folder (StandalonePathConst.BaseDir) and its port are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Logon.Tests
{
    /// <summary>
    /// The service started by its own OnStart, with Mono's registry and event log in a temp folder,
    /// BaseDir moved aside for the run, and the password the Windows stand-in (stubs/WinNative)
    /// accepts for the test user.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string User = "alice";
        public const string Password = "Pässw0rd";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "Logon.Tests." + Guid.NewGuid().ToString("N"));

        private readonly string _aside = StandalonePathConst.BaseDir + ".test-aside-" + Guid.NewGuid().ToString("N");
        private readonly TestService _service = new TestService();

        public ServiceFixture()
        {
            Directory.CreateDirectory(Path.Combine(Root, "registry"));
            Directory.CreateDirectory(Path.Combine(Root, "eventlog"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            File.WriteAllText(Path.Combine(Root, "passwords"), User + ":" + Password + "\n");
            Environment.SetEnvironmentVariable("WINNATIVE_PASSWORDS", Path.Combine(Root, "passwords"));
            // A service already running here owns BaseDir and the port: leave both to it.
            var probe = new TcpListener(IPAddress.Loopback, new Uri(StandaloneWcfServiceConst.ServiceBaseAddress).Port);
            probe.Start();
            probe.Stop();
            if (Directory.Exists(StandalonePathConst.BaseDir)) Directory.Move(StandalonePathConst.BaseDir, _aside);
            try
            {
                _service.RunStart();
            }
            catch
            {
                Restore();
                throw;
            }
        }

        public void Dispose()
        {
            _service.RunStop();
            Restore();
            Directory.Delete(Root, true);
        }

        private void Restore()
        {
            if (Directory.Exists(StandalonePathConst.BaseDir)) Directory.Delete(StandalonePathConst.BaseDir, true);
            if (Directory.Exists(_aside)) Directory.Move(_aside, StandalonePathConst.BaseDir);
        }

        private sealed class TestService : NorteRelWinLogonStandaloneService
        {
            public void RunStart() => OnStart(new string[0]);
            public void RunStop() => OnStop();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>What LogonUI's credential events receive; the tile calls it from its own threads too.</summary>
    public sealed class CredEvents : ICredentialProviderCredentialEvents2
    {
        private readonly List<string> _status = new List<string>();
        public readonly Dictionary<uint, _CREDENTIAL_PROVIDER_FIELD_STATE> States = new Dictionary<uint, _CREDENTIAL_PROVIDER_FIELD_STATE>();

        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
        {
            if (dwFieldID == Misaria.Norterel.FidoStandalone.CredentialProvider.View.StandaloneCpView.FieldIdStatus)
                lock (_status) _status.Add(psz);
            return 0;
        }

        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
        {
            lock (States) States[dwFieldID] = cpfs;
            return 0;
        }

        /// <summary>Waits until the status field has been set to text at least count times.</summary>
        public void WaitForStatus(string text, int count = 1)
        {
            for (int i = 0; i < 300; i++)
            {
                lock (_status) if (_status.Count(s => s == text) >= count) return;
                Thread.Sleep(100);
            }
            lock (_status) throw new TimeoutException("status never became '" + text + "': " + string.Join(" | ", _status));
        }

        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => 0;
        public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel) => 0;
        public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp) => 0;
        public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) => 0;
        public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem) => 0;
        public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem) => 0;
        public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo) => 0;
        public int OnCreatingWindow(out _RemotableHandle phwndOwner) { phwndOwner = default; return 0; }
        public int BeginFieldUpdates() => 0;
        public int EndFieldUpdates() => 0;
        public int SetFieldOptions(ICredentialProviderCredential credential, uint fieldID, CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options) => 0;
    }
}
