namespace Misaria.NorteRel.Common.Kerberos
{
    /// <summary>
    /// KERB_PROTOCOL_MESSAGE_TYPE.
    /// </summary>
    public enum KERB_PROTOCOL_MESSAGE_TYPE
    {
        /// <summary>KerbChangePasswordMessage.</summary>
        KerbChangePasswordMessage = 7,
    }
}
