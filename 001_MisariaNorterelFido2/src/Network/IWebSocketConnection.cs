/*
 * An open WebSocket: ReceiveAsync yields message bytes, SendAsync writes a buffer, flagging
 * whether it ends the message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Misaria.Norterel.Fido2.Network
{
    public interface IWebSocketConnection : IDisposable
    {
        Task<byte[]> ReceiveAsync(CancellationToken cancellationToken);
        Task SendAsync(byte[] buffer, bool endOfMessage, CancellationToken cancellationToken);
        Task Disconnect();
    }
}
