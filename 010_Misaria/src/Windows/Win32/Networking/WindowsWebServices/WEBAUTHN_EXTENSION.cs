// Written by hand in the form Microsoft.Windows.CsWin32 generates (the generator is not available here).
using global::System;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Networking.WindowsWebServices;

internal struct WEBAUTHN_EXTENSION
{
    internal PCWSTR pwszExtensionIdentifier;
    internal uint cbExtension;
    internal unsafe void* pvExtension;
}
