// Written by hand in the form Microsoft.Windows.CsWin32 generates (the generator is not available here).
using global::System;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Networking.WindowsWebServices;

internal struct WEBAUTHN_HMAC_SECRET_SALT_VALUES
{
    internal unsafe WEBAUTHN_HMAC_SECRET_SALT* pGlobalHmacSalt;
    internal uint cCredWithHmacSecretSaltList;
    internal unsafe WEBAUTHN_CRED_WITH_HMAC_SECRET_SALT* pCredWithHmacSecretSaltList;
}
