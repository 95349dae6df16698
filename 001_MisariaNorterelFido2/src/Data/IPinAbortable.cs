/*
 * Lets whoever gathers a PIN be told to stop through Abort.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public interface IPinAbortable
    {
        void Abort();
    }
}
