/*
 * Records what a credential tile reports back to LogonUI so tests can wait on it. Texts written to
 * the status field are kept in order, field states are kept as the latest value per field ID, and
 * every other callback returns 0 (S_OK) and does nothing. WaitForStatus polls the recorded texts
 * from the test thread while the tile keeps writing from its own threads, so the list is only
 * touched under its lock.
 */
using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TestSupport
{
    /// <summary>What LogonUI's credential events receive; the tile calls it from its own threads too.</summary>
    internal sealed class CredEvents : ICredentialProviderCredentialEvents2
    {
        /// <summary>
        /// Every text ever set on the status field, in arrival order and with repeats kept, so
        /// WaitForStatus can count them.
        /// </summary>
        private readonly List<string> _status = new List<string>();
        public readonly Dictionary<uint, _CREDENTIAL_PROVIDER_FIELD_STATE> States = new Dictionary<uint, _CREDENTIAL_PROVIDER_FIELD_STATE>();

        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
        {
            // Strings set on any other field are dropped.
            if (dwFieldID == Misaria.Norterel.FidoStandalone.CredentialProvider.View.StandaloneCpView.FieldIdStatus)
                lock (_status) _status.Add(psz);
            return 0;
        }

        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
        {
            // A later state for the same field replaces the earlier one.
            lock (States) States[dwFieldID] = cpfs;
            return 0;
        }

        /// <summary>Waits until the status field has been set to text at least count times.</summary>
        public void WaitForStatus(string text, int count = 1)
        {
            // 300 polls 100 ms apart give up after about 30 seconds.
            for (int i = 0; i < 300; i++)
            {
                // Matches whole texts only; with count 2 it returns once the same text has been
                // set a second time.
                lock (_status) if (_status.Count(s => s == text) >= count) return;
                Thread.Sleep(100);
            }
            // The message lists every recorded text, joined by " | ", to show where the sequence
            // went instead.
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
