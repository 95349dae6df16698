using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CredentialProvider.Tests
{
    /// <summary>LogonUI's side: the user array and the event sinks the provider and its tiles call.</summary>
    internal sealed class UserArray : ICredentialProviderUserArray
    {
        private readonly List<User> _users;

        public UserArray(params string[] sids) { _users = sids.Select(s => new User(s)).ToList(); }

        public int SetProviderFilter(ref Guid guidProviderToFilterTo) => 0;
        public int GetAccountOptions(out CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS options) { options = CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS.CPAO_NONE; return 0; }
        public int GetCount(out uint userCount) { userCount = (uint)_users.Count; return 0; }
        public int GetAt(uint userIndex, out ICredentialProviderUser user) { user = _users[(int)userIndex]; return 0; }

        private sealed class User : ICredentialProviderUser
        {
            private readonly string _sid;
            public User(string sid) { _sid = sid; }
            public int GetSid(out string sid) { sid = _sid; return 0; }
            public int GetProviderID(out Guid providerID) { providerID = Guid.Empty; return 0; }
            public int GetStringValue(ref _tagpropertykey key, out string stringValue) { stringValue = null; return 0; }
            public int GetValue(ref _tagpropertykey key, IntPtr value) => unchecked((int)0x80004001);
        }
    }

    internal sealed class ProviderEvents : ICredentialProviderEventsUint
    {
        public int CredentialsChanged(UIntPtr upAdviseContext) => 0;
    }

    internal sealed class CredentialEvents : ICredentialProviderCredentialEvents2
    {
        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs) => 0;
        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => 0;
        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz) => 0;
        public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel) => 0;
        public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp) => 0;
        public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) => 0;
        public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem) => 0;
        public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem) => 0;
        public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo) => 0;
        public int OnCreatingWindow(out _RemotableHandle phwndOwner) { phwndOwner = default(_RemotableHandle); return 0; }
        public int BeginFieldUpdates() => 0;
        public int EndFieldUpdates() => 0;
        public int SetFieldOptions(ICredentialProviderCredential credential, uint fieldID, CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options) => 0;
    }
}
