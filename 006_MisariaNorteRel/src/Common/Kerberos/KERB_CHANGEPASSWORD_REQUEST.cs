using System.Runtime.InteropServices;

namespace Misaria.NorteRel.Common.Kerberos
{
    /// <summary>
    /// KERB_CHANGEPASSWORD_REQUEST.
    /// </summary>
    [ComConversionLoss]
    public struct KERB_CHANGEPASSWORD_REQUEST
    {
        /// <summary>MessageType.</summary>
        public KERB_PROTOCOL_MESSAGE_TYPE MessageType;

        /// <summary>DomainName.</summary>
        public UnicodeString DomainName;

        /// <summary>AccountName.</summary>
        public UnicodeString AccountName;

        /// <summary>OldPassword.</summary>
        public UnicodeString OldPassword;

        /// <summary>NewPassword.</summary>
        public UnicodeString NewPassword;

        /// <summary>Impersonating (BOOLEAN).</summary>
        public byte Impersonating;
    }
}
