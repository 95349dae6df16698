using System;

namespace Misaria.NorteRel.CredentialProvider.Common
{
    /// <summary>
    /// Constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Local User Provider Guid.
        /// </summary>
        public static Guid Identity_LocalUserProvider = new Guid("{A198529B-730F-4089-B646-A12557F5665E}");

        /// <summary>
        /// PropKeyCredUserFields.
        /// </summary>
        public static class PropKeyCredUserFields
        {
            /// <summary>
            /// PKEY_Identity_DisplayName.
            /// </summary>
            public static CredProvider.NET.Interop2._tagpropertykey PKEY_Identity_DisplayName = new CredProvider.NET.Interop2._tagpropertykey()
            {
                fmtid = new Guid("{7D683FC9-D155-45A8-BB1F-89D19BCB792F}"),
                pid = 100
            };

            /// <summary>
            /// PKEY_Identity_UserName.
            /// </summary>
            public static CredProvider.NET.Interop2._tagpropertykey PKEY_Identity_UserName = new CredProvider.NET.Interop2._tagpropertykey()
            {
                fmtid = new Guid("{C4322503-78CA-49C6-9ACC-A68E2AFD7B6B}"),
                pid = 100
            };

            /// <summary>
            /// PKEY_Identity_QualifiedUserName.
            /// </summary>
            public static CredProvider.NET.Interop2._tagpropertykey PKEY_Identity_QualifiedUserName = new CredProvider.NET.Interop2._tagpropertykey()
            {
                fmtid = new Guid("{DA520E51-F4E9-4739-AC82-02E0A95C9030}"),
                pid = 100
            };

            /// <summary>
            /// PKEY_Identity_LogonStatusString.
            /// </summary>
            public static CredProvider.NET.Interop2._tagpropertykey PKEY_Identity_LogonStatusString = new CredProvider.NET.Interop2._tagpropertykey()
            {
                fmtid = new Guid("{F18DEDF3-337F-42C0-9E03-CEE08708A8C3}"),
                pid = 100
            };

            /// <summary>
            /// PKEY_Identity_ProviderID.
            /// </summary>
            public static CredProvider.NET.Interop2._tagpropertykey PKEY_Identity_ProviderID = new CredProvider.NET.Interop2._tagpropertykey()
            {
                fmtid = new Guid("{74A7DE49-FA11-4D3D-A006-DB7E08675916}"),
                pid = 100
            };
        }

        /// <summary>
        /// AuthenticationBuffersPacking.
        /// </summary>
        public static class AuthenticationBuffersPacking
        {
            /// <summary>
            /// Marshaled protected.
            /// </summary>
            public const int CRED_PACK_PROTECTED_CREDENTIALS = 0x1;

            /// <summary>
            /// Marshaled for WOW.
            /// </summary>
            public const int CRED_PACK_WOW_BUFFER = 0x2;

            /// <summary>
            /// Marshaled generic.
            /// </summary>
            public const int CRED_PACK_GENERIC_CREDENTIALS = 0x4;

            /// <summary>
            /// Marshaled with provider ID.
            /// </summary>
            public const int CRED_PACK_ID_PROVIDER_CREDENTIALS = 0x8;
        }

        /// <summary>
        /// HRESULT.
        /// </summary>
        public static class HRESULT
        {
            /// <summary>
            /// The function completed successfully.
            /// </summary>
            public const int S_OK = 0x00000000;

            /// <summary>
            /// The function point successfully and returns an indicator that the function did not permorm as expected.
            /// </summary>
            public const int S_FALSE = 0x00000001;

            /// <summary>
            /// The caller did not have the requried access right.
            /// </summary>
            public const int E_ACCESSDENIED = unchecked((int)0x80070005);

            /// <summary>
            /// Unspecified error.
            /// </summary>
            public const int E_FAIL = unchecked((int)0x80004005);

            /// <summary>
            /// One or more arguments are invalid.
            /// </summary>
            public const int E_INVALIDARG = unchecked((int)0x80070057);

            /// <summary>
            /// Out Of Memory.
            /// </summary>
            public const int E_OUTOFMEMORY = unchecked((int)0x8007000E);

            /// <summary>
            /// Pointer that is not valid.
            /// </summary>
            public const int E_POINTER = unchecked((int)0x80004003);

            /// <summary>
            /// Catastrophic failure.
            /// </summary>
            public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);

            /// <summary>
            /// Abort.
            /// </summary>
            public const int E_ABORT = unchecked((int)0x80004004);

            /// <summary>
            /// Invalid Handle.
            /// </summary>
            public const int E_HANDLE = unchecked((int)0x80070006);

            /// <summary>
            /// No such interface supported.
            /// </summary>
            public const int E_NOINTERFACE = unchecked((int)0x80004002);

            /// <summary>
            /// E_NOTIMPL.
            /// </summary>
            public const int E_NOTIMPL = unchecked((int)0x80004001);
        }

        /// <summary>
        /// LastError Code.
        /// </summary>
        /// <remarks>
        /// https://msdn.microsoft.com/ja-jp/library/windows/desktop/ms681381(v=vs.85).aspx
        /// </remarks>
        public static class LastErrorCode
        {
            /// <summary>
            /// Insufficient buffer.
            /// </summary>
            public const int ERROR_INSUFFICIENT_BUFFER = 0x7A;
        }
    }
}
