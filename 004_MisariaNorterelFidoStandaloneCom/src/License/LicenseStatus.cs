/*
 * Lists eight license states with explicit values, from NotConfigured at zero up to Valid at
 * seven.
 */
namespace Misaria.Norterel.FidoStandalone.Common.License
{
    public enum LicenseStatus
    {
        NotConfigured = 0,
        Invalid = 1,
        MachineMismatch = 2,
        OsTypeMismatch = 3,
        Expired = 4,
        TemporaryValid = 5,
        ExpiringSoon = 6,
        Valid = 7
    }
}
