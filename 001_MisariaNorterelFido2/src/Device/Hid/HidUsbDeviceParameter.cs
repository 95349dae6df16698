using HidSharp;
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fido2.Device.Hid
{
}
