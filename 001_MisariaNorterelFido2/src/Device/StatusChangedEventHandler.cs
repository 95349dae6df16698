/*
 * Signature of the event raised on status changes.
 */
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fido2.Device
{
    public delegate void StatusChangedEventHandler(object sender, Fido2StatusChangedEventArgs e);
}
