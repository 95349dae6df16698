using Misaria.Norterel.Fido2.Utils.Serialize;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    /// <summary>
    /// Header bytes of a command APDU, in order, followed by the payload.
    /// </summary>
    public interface IApduDeviceRequestData : IByteArraySerializable
    {
        byte Cla { get; }
        byte Ins { get; }
        byte Parameter1 { get; }
        byte Parameter2 { get; }
        byte[] Payload { get; }
    }
}
