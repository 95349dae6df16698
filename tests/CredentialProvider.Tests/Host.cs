/*
 * Stands in for LogonUI's side of the credential provider interfaces in tests. UserArray turns a
 * list of SID strings into user objects that the provider walks by count and index. ProviderEvents
 * accepts the provider's change notification and does nothing with it. Every method returns 0
 * except User.GetValue, which returns a failure HRESULT.
 */
using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CredentialProvider.Tests
{
    /// <summary>LogonUI's side: the user array and the provider's event sink (the tiles' sink is TestSupport.CredEvents).</summary>
    internal sealed class UserArray : ICredentialProviderUserArray
    {
        private readonly List<User> _users;

        /// <summary>
        /// Users keep the order of the SIDs given, so GetAt(0) is the first SID passed; a duplicate
        /// SID becomes a second user.
        /// </summary>
        public UserArray(params string[] sids) { _users = sids.Select(s => new User(s)).ToList(); }

        public int SetProviderFilter(ref Guid guidProviderToFilterTo) => 0;
        public int GetAccountOptions(out CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS options) { options = CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS.CPAO_NONE; return 0; }
        public int GetCount(out uint userCount) { userCount = (uint)_users.Count; return 0; }
        /// <summary>
        /// The index is not checked here: an index at or past GetCount ends in the list's
        /// out-of-range exception, not in an error code.
        /// </summary>
        public int GetAt(uint userIndex, out ICredentialProviderUser user) { user = _users[(int)userIndex]; return 0; }

        private sealed class User : ICredentialProviderUser
        {
            private readonly string _sid;
            public User(string sid) { _sid = sid; }
            public int GetSid(out string sid) { sid = _sid; return 0; }
            public int GetProviderID(out Guid providerID) { providerID = Guid.Empty; return 0; }
            /// <summary>
            /// The property key is ignored, so every string lookup succeeds with a null value.
            /// </summary>
            public int GetStringValue(ref _tagpropertykey key, out string stringValue) { stringValue = null; return 0; }
            public int GetValue(ref _tagpropertykey key, IntPtr value) => unchecked((int)0x80004001);
        }
    }

    internal sealed class ProviderEvents : ICredentialProviderEventsUint
    {
        /// <summary>
        /// The notification is accepted and dropped, so a provider that raises CredentialsChanged
        /// during a test sees success and nothing is rebuilt.
        /// </summary>
        public int CredentialsChanged(UIntPtr upAdviseContext) => 0;
    }
}
