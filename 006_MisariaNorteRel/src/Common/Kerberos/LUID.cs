namespace Misaria.NorteRel.Common.Kerberos
{
    /// <summary>
    /// LUID.
    /// </summary>
    public struct LUID
    {
        /// <summary>LowPart.</summary>
        public uint LowPart;

        /// <summary>HighPart.</summary>
        public int HighPart;
    }
}
