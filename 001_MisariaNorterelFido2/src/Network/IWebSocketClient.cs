/*
 * Opens a WebSocket connection to a URI with a subprotocol; extra headers are optional, defaulting
 * to null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Misaria.Norterel.Fido2.Network
{
    public interface IWebSocketClient
    {
        Task<IWebSocketConnection> Connect(string uri, string subProtocol, CancellationToken cancelToken,
                                           Dictionary<string, string> headers = null);
    }
}
