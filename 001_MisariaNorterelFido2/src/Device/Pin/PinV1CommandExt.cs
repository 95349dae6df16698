/*
 * Gives each PIN sub-command its integer code by casting the enum value.
 */
namespace Misaria.Norterel.Fido2.Device.Pin
{
    public static class PinV1CommandExt
    {
        public static int GetCode(this PinV1Command command) => (int)command;
    }
}
