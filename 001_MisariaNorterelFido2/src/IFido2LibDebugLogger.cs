/*
 * Logging sink with debug, info and warn levels, each with an overload that also takes an
 * exception.
 */
namespace Misaria.Norterel.Fido2
{
    public interface IFido2LibDebugLogger
    {
        void Debug(string msg);
        void Debug(string msg, System.Exception ex);
        void Info(string msg);
        void Info(string msg, System.Exception ex);
        void Warn(string msg);
        void Warn(string msg, System.Exception ex);
    }
}
