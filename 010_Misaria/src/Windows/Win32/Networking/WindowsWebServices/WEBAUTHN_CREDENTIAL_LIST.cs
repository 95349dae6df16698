// Written by hand in the form Microsoft.Windows.CsWin32 generates (the generator is not available here).
using global::System;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Networking.WindowsWebServices;

internal struct WEBAUTHN_CREDENTIAL_LIST
{
    internal uint cCredentials;
    internal unsafe WEBAUTHN_CREDENTIAL_EX** ppCredentials;
}
