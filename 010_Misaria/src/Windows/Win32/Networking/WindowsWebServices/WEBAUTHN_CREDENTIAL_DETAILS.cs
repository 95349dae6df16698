// Written by hand in the form Microsoft.Windows.CsWin32 generates (the generator is not available here).
using global::System;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Networking.WindowsWebServices;

internal struct WEBAUTHN_CREDENTIAL_DETAILS
{
    internal uint dwVersion;
    internal uint cbCredentialID;
    internal unsafe byte* pbCredentialID;
    internal unsafe WEBAUTHN_RP_ENTITY_INFORMATION* pRpInformation;
    internal unsafe WEBAUTHN_USER_ENTITY_INFORMATION* pUserInformation;
    internal BOOL bRemovable;
}
