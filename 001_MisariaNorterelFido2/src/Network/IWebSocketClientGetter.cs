/*
 * Supplies an IWebSocketClient so callers obtain one without constructing it themselves.
 */
namespace Misaria.Norterel.Fido2.Network
{
    public interface IWebSocketClientGetter
    {
        IWebSocketClient GetWebSocketClient();
    }
}
