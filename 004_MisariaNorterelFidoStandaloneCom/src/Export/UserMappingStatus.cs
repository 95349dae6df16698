/*
 * Lists three mapping states, numbered zero to two: New, Overwrite and Unresolved.
 */
namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    public enum UserMappingStatus
    {
        New = 0,
        Overwrite = 1,
        Unresolved = 2
    }
}
