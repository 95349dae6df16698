/*
 * Lists the devices attached right now and raises CurrentDeviceChanged when that list changes;
 * DeviceEnumeratorId identifies the enumerator.
 */
using Misaria.Norterel.Fido2.Network.Data;
using System.Collections.Generic;

namespace Misaria.Norterel.Fido2.Device
{
    public interface IFido2DeviceEnumerator<TUser> where TUser : PublicKeyCredentialUserEntity, new()
    {
        string DeviceEnumeratorId { get; }
        List<IFido2Device<TUser>> GetCurrentDeviceList();
        event System.EventHandler CurrentDeviceChanged;
    }
}
