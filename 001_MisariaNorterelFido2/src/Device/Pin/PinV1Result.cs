/*
 * Integer keys of the client PIN response map, numbered one to five.
 */
namespace Misaria.Norterel.Fido2.Device.Pin
{
    public static class PinV1Result
    {
        public const int KeyAgreement = 0x01;
        public const int PinUvAuthToken = 0x02;
        public const int PinRetries = 0x03;
        public const int PowerCycleState = 0x04;
        public const int UvRetries = 0x05;
    }
}
