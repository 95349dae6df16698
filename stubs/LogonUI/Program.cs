// Stands in for LogonUI.exe, the Windows logon screen: it hosts the credential provider in process
// and makes the calls LogonUI makes, printing what the provider offers and hands back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CredProvider.NET.Interop2;
using Misaria.Norterel.FidoStandalone.CredentialProvider.Base;
using Misaria.NorteRel.Common.Kerberos;

namespace LogonUI
{
    /// <summary>
    /// Usage: LogonUI.exe [logon|unlock] [--user SID NAME]... [--tile N] [--value FIELD=TEXT]... [--result NTSTATUS] [--wait SECONDS]
    /// </summary>
    internal static class Program
    {
        private static readonly object ConsoleLock = new object();

        /// <summary>Set by every event the provider or a tile raises.</summary>
        internal static readonly AutoResetEvent Activity = new AutoResetEvent(false);

        internal static void Print(string line)
        {
            lock (ConsoleLock) { Console.WriteLine(line); }
        }

        private static int Main(string[] args)
        {
            var cpus = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON;
            var users = new List<User>();
            var values = new List<KeyValuePair<uint, string>>();
            int tile = -1;
            int result = 0;
            int waitSeconds = 10;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "logon": cpus = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON; break;
                    case "unlock": cpus = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION; break;
                    case "--user": users.Add(new User(args[++i], args[++i])); break;
                    case "--tile": tile = int.Parse(args[++i]); break;
                    case "--value":
                        var kv = args[++i].Split(new[] { '=' }, 2);
                        values.Add(new KeyValuePair<uint, string>(uint.Parse(kv[0]), kv[1]));
                        break;
                    case "--result": result = Convert.ToInt32(args[++i], 16); break;
                    case "--wait": waitSeconds = int.Parse(args[++i]); break;
                    default:
                        Console.Error.WriteLine("usage: LogonUI.exe [logon|unlock] [--user SID NAME]... [--tile N] [--value FIELD=TEXT]... [--result NTSTATUS(hex)] [--wait SECONDS]");
                        return 1;
                }
            }

            // The provider is constructed directly here, whereas LogonUI creates each registered
            // provider through COM from its CLSID.
            var provider = new StandaloneCpProvider();
            ICredentialProviderUIntPtr cp = provider;
            Print($"SetUsageScenario({cpus}) = {Hr(cp.SetUsageScenario(cpus, 0))}");
            Print($"SetUserArray({users.Count} users) = {Hr(((ICredentialProviderSetUserArray)provider).SetUserArray(new UserArray(users)))}");
            var providerEvents = new ProviderEvents();
            Print($"Advise = {Hr(cp.Advise(providerEvents, new UIntPtr(1)))}");

            cp.GetFieldDescriptorCount(out uint fieldCount);
            var fields = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR[fieldCount];
            IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            for (uint f = 0; f < fieldCount; f++)
            {
                cp.GetFieldDescriptorAt(f, slot);
                IntPtr pcpfd = Marshal.ReadIntPtr(slot);
                fields[f] = (_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)Marshal.PtrToStructure(pcpfd, typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));
                Marshal.DestroyStructure(pcpfd, typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));
                Marshal.FreeCoTaskMem(pcpfd);
                Print($"field {f}: {fields[f].cpft} \"{fields[f].pszLabel}\"");
            }
            Marshal.FreeCoTaskMem(slot);

            var credentials = Enumerate(cp, fields);
            if (credentials.Count == 0)
            {
                Print("no tile offered");
            }
            else if (tile >= 0 && tile < credentials.Count)
            {
                Logon(cp, credentials, tile, fields, values, result, providerEvents, waitSeconds);
            }

            foreach (var c in credentials) c.UnAdvise();
            cp.UnAdvise();
            return 0;
        }

        /// <summary>GetCredentialCount / GetCredentialAt, each tile advised and printed.</summary>
        private static List<ICredentialProviderCredential> Enumerate(ICredentialProviderUIntPtr cp, _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR[] fields)
        {
            cp.GetCredentialCount(out uint count, out uint def, out int autoLogon);
            Print($"GetCredentialCount: count={count} default={(def == uint.MaxValue ? "none" : def.ToString())} autoLogon={autoLogon}");
            var list = new List<ICredentialProviderCredential>();
            for (uint i = 0; i < count; i++)
            {
                cp.GetCredentialAt(i, out var cred);
                list.Add(cred);
                string sid = null;
                (cred as ICredentialProviderCredential2)?.GetUserSid(out sid);
                cred.Advise(new CredentialEvents(i));
                Print($"tile {i}: sid={sid ?? "(none)"}");
                PrintFields(cred, fields);
            }
            return list;
        }

        private static void PrintFields(ICredentialProviderCredential cred, _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR[] fields)
        {
            for (uint f = 0; f < fields.Length; f++)
            {
                cred.GetFieldState(f, out var state, out var interactive);
                string text = null;
                if (fields[f].cpft != _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE && fields[f].cpft != _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON)
                {
                    cred.GetStringValue(f, out text);
                }
                else if (fields[f].cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE)
                {
                    text = cred.GetBitmapValue(f, out IntPtr hbmp) == 0 && hbmp != IntPtr.Zero ? "bitmap" : "default image";
                }
                if (fields[f].cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT && !string.IsNullOrEmpty(text)) text = "***";
                Print($"  field {f} {state} {interactive}{(text == null ? "" : " \"" + text + "\"")}");
            }
        }

        /// <summary>SetSelected, the values typed, GetSerialization while the tile asks for more, ReportResult.</summary>
        private static void Logon(ICredentialProviderUIntPtr cp, List<ICredentialProviderCredential> credentials, int tile,
            _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR[] fields, List<KeyValuePair<uint, string>> values, int result,
            ProviderEvents providerEvents, int waitSeconds)
        {
            var cred = credentials[tile];
            Print($"SetSelected(tile {tile}) = {Hr(cred.SetSelected(out int autoLogon))} autoLogon={autoLogon}");
            var pending = new List<KeyValuePair<uint, string>>(values);
            var deadline = DateTime.UtcNow.AddSeconds(waitSeconds);
            bool submit = autoLogon != 0;
            while (true)
            {
                // Like the user, submit once a value could be typed into a shown field, or when the
                // provider asks for an auto-logon; otherwise wait for the tile's events.
                while (!submit && DateTime.UtcNow < deadline)
                {
                    foreach (var kv in pending.ToList())
                    {
                        cred.GetFieldState(kv.Key, out var state, out _);
                        if (state == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE || state == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH)
                        {
                            Print($"SetStringValue({kv.Key}) = {Hr(cred.SetStringValue(kv.Key, kv.Value))}");
                            pending.Remove(kv);
                            submit = true;
                        }
                    }
                    if (submit) break;
                    Activity.WaitOne(TimeSpan.FromMilliseconds(500));
                    if (providerEvents.Changed.WaitOne(0))
                    {
                        cp.GetCredentialCount(out uint count, out uint def, out int auto);
                        Print($"GetCredentialCount: count={count} default={(def == uint.MaxValue ? "none" : def.ToString())} autoLogon={auto}");
                        if (auto != 0 && def < count)
                        {
                            cp.GetCredentialAt(def, out cred);
                            Print($"SetSelected(tile {def}) = {Hr(cred.SetSelected(out int again))} autoLogon={again}");
                            submit = true;
                        }
                    }
                }
                if (!submit)
                {
                    Print("nothing more to submit");
                    PrintFields(cred, fields);
                    return;
                }
                submit = false;

                int hr = cred.GetSerialization(out var response, out var cs, out string status, out var icon);
                Print($"GetSerialization = {Hr(hr)} {response}{(status == null ? "" : $" status=\"{status}\" {icon}")}");
                if (response == _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED)
                {
                    PrintSerialization(cs);
                    // Unlike LogonUI, which hands the serialization on for an actual logon and
                    // reports the status that logon returns, this stub never submits it and always
                    // reports the fixed status given with --result, which is 0 (success) when none
                    // is given.
                    cred.ReportResult(result, 0, out string text, out var reportIcon);
                    Print($"ReportResult(0x{result:X8}){(text == null ? "" : $" status=\"{text}\" {reportIcon}")}");
                    PrintFields(cred, fields);
                    return;
                }
                if (hr < 0 || response != _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED)
                {
                    PrintFields(cred, fields);
                    return;
                }
            }
        }

        /// <summary>Prints the package, the size, and the user and domain of a packed KERB logon or change-password request.</summary>
        private static void PrintSerialization(_CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION cs)
        {
            Print($"serialization: package={cs.ulAuthenticationPackage} size={cs.cbSerialization} clsid={cs.clsidCredentialProvider}");
            IntPtr rgb = cs.rgbSerialization;
            if (rgb == IntPtr.Zero) return;
            // The strings follow the struct; the first string's offset tells which struct it is.
            int logonSize = Marshal.SizeOf(typeof(KERB_INTERACTIVE_UNLOCK_LOGON));
            var kiul = (KERB_INTERACTIVE_UNLOCK_LOGON)Marshal.PtrToStructure(rgb, typeof(KERB_INTERACTIVE_UNLOCK_LOGON));
            if (kiul.Logon.LogonDomainName.buffer.ToInt64() == logonSize)
            {
                Print($"  KERB_INTERACTIVE_UNLOCK_LOGON {kiul.Logon.MessageType}: domain=\"{Str(rgb, kiul.Logon.LogonDomainName)}\" user=\"{Str(rgb, kiul.Logon.UserName)}\"");
            }
            else
            {
                var kcpr = (KERB_CHANGEPASSWORD_REQUEST)Marshal.PtrToStructure(rgb, typeof(KERB_CHANGEPASSWORD_REQUEST));
                Print($"  KERB_CHANGEPASSWORD_REQUEST {kcpr.MessageType}: domain=\"{Str(rgb, kcpr.DomainName)}\" user=\"{Str(rgb, kcpr.AccountName)}\"");
            }
            Marshal.FreeCoTaskMem(rgb);
        }

        private static string Str(IntPtr rgb, UnicodeString s)
        {
            return Marshal.PtrToStringUni(IntPtr.Add(rgb, (int)s.buffer.ToInt64()), s.Length / 2);
        }

        private static string Hr(int hr)
        {
            return hr == 0 ? "S_OK" : hr == 1 ? "S_FALSE" : $"0x{hr:X8}";
        }
    }

    /// <summary>A user LogonUI enumerates: its SID and name.</summary>
    internal sealed class User : ICredentialProviderUser
    {
        private readonly string _sid;
        private readonly string _name;

        public User(string sid, string name)
        {
            _sid = sid;
            _name = name;
        }

        public int GetSid(out string sid) { sid = _sid; return 0; }

        /// <summary>
        /// This always gives the empty GUID, whereas the Windows user object reports the GUID of
        /// the provider the account belongs to.
        /// </summary>
        public int GetProviderID(out Guid providerID) { providerID = Guid.Empty; return 0; }

        /// <summary>
        /// The key is ignored, so every property reads as the name given with --user; the Windows
        /// user object answers per key, with distinct values for the user name, the display name
        /// and the other identity keys.
        /// </summary>
        public int GetStringValue(ref _tagpropertykey key, out string stringValue) { stringValue = _name; return 0; }

        /// <summary>
        /// This always returns E_NOTIMPL, while the Windows user object returns the requested
        /// property as a PROPVARIANT.
        /// </summary>
        public int GetValue(ref _tagpropertykey key, IntPtr value) { return unchecked((int)0x80004001); }
    }

    internal sealed class UserArray : ICredentialProviderUserArray
    {
        private readonly List<User> _users;

        public UserArray(List<User> users) { _users = users; }

        /// <summary>
        /// The filter GUID is ignored, so the array keeps listing every user; the Windows array
        /// narrows GetCount and GetAt to the users of the given provider.
        /// </summary>
        public int SetProviderFilter(ref Guid guidProviderToFilterTo) { return 0; }

        /// <summary>
        /// This is fixed at CPAO_NONE, whereas the Windows array reports whether LogonUI shows an
        /// empty tile for other users.
        /// </summary>
        public int GetAccountOptions(out CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS options) { options = CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS.CPAO_NONE; return 0; }

        public int GetCount(out uint userCount) { userCount = (uint)_users.Count; return 0; }

        public int GetAt(uint userIndex, out ICredentialProviderUser user) { user = _users[(int)userIndex]; return 0; }
    }

    internal sealed class ProviderEvents : ICredentialProviderEventsUint
    {
        public readonly AutoResetEvent Changed = new AutoResetEvent(false);

        public int CredentialsChanged(UIntPtr upAdviseContext)
        {
            Program.Print("event: CredentialsChanged");
            Changed.Set();
            Program.Activity.Set();
            return 0;
        }
    }

    /// <summary>Prints each UI change a tile pushes; tiles call it from their own threads.</summary>
    internal sealed class CredentialEvents : ICredentialProviderCredentialEvents2
    {
        private readonly uint _tile;

        public CredentialEvents(uint tile) { _tile = tile; }

        private int Log(string what)
        {
            Program.Print($"event tile {_tile}: {what}");
            Program.Activity.Set();
            return 0;
        }

        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs) => Log($"SetFieldState({dwFieldID}, {cpfs})");
        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => Log($"SetFieldInteractiveState({dwFieldID}, {cpfis})");
        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz) => Log($"SetFieldString({dwFieldID}, \"{psz}\")");
        public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel) => Log($"SetFieldCheckbox({dwFieldID}, {bChecked})");
        public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp) => Log($"SetFieldBitmap({dwFieldID})");
        public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) => Log($"SetFieldComboBoxSelectedItem({dwFieldID}, {dwSelectedItem})");
        public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem) => Log($"DeleteFieldComboBoxItem({dwFieldID}, {dwItem})");
        public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem) => Log($"AppendFieldComboBoxItem({dwFieldID}, \"{pszItem}\")");
        public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo) => Log($"SetFieldSubmitButton({dwFieldID}, {dwAdjacentTo})");
        /// <summary>
        /// This returns an empty handle, where LogonUI returns its own window so that a provider
        /// can parent dialogs to it.
        /// </summary>
        public int OnCreatingWindow(out _RemotableHandle phwndOwner) { phwndOwner = default(_RemotableHandle); return 0; }
        /// <summary>
        /// Both are no-ops here, whereas LogonUI batches the field changes made between
        /// BeginFieldUpdates and EndFieldUpdates.
        /// </summary>
        public int BeginFieldUpdates() => 0;
        public int EndFieldUpdates() => 0;
        public int SetFieldOptions(ICredentialProviderCredential credential, uint fieldID, CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options) => Log($"SetFieldOptions({fieldID}, {options})");
    }
}
