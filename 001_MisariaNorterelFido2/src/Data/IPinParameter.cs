/*
 * Exposes the PIN as a string that can be both read and written.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public interface IPinParameter
    {
        string Pin { get; set; }
    }
}
