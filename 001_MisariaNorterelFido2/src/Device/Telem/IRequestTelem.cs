/*
 * A request that can be turned into the bytes to send.
 */
namespace Misaria.Norterel.Fido2.Device.Telem
{
    public interface IRequestTelem
    {
        byte[] GetPayload();
    }
}
