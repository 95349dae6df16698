namespace Misaria.NorteRel.Common.Kerberos
{
    /// <summary>
    /// KERB_LOGON_SUBMIT_TYPE.
    /// </summary>
    public enum KERB_LOGON_SUBMIT_TYPE
    {
        /// <summary>KerbInteractiveLogon.</summary>
        KerbInteractiveLogon = 2,

        /// <summary>KerbWorkstationUnlockLogon.</summary>
        KerbWorkstationUnlockLogon = 7,
    }
}
