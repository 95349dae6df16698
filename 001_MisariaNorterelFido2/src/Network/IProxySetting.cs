using System.Net;

namespace Misaria.Norterel.Fido2.Network
{
    /// <summary>
    /// Lets a caller supply the web proxy used for outgoing requests to the server.
    /// </summary>
    public interface IProxySetting
    {
        IWebProxy Proxy { get; set; }
    }
}
