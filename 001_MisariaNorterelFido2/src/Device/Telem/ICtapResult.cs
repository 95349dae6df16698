/*
 * Exposes the one-byte result code of a CTAP reply.
 */
namespace Misaria.Norterel.Fido2.Device.Telem
{
    public interface ICtapResult
    {
        byte ResultCode { get; }
    }
}
