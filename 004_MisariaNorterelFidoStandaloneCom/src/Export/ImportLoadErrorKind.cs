/*
 * Lists load outcomes: None is zero, and six failure kinds are numbered one to six.
 */
namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    public enum ImportLoadErrorKind
    {
        None = 0,
        FileReadFailed = 1,
        EmptyOrInvalid = 2,
        UnsupportedVersion = 3,
        PayloadMissing = 4,
        HmacMissing = 5,
        HmacInvalid = 6
    }
}
