/*
 * Stages of a process, numbered in order from Unknown at zero to Finished at seven.
 */
namespace Misaria.Norterel.Fido2.Device
{
    public enum Fido2ProcessStatus
    {
        Unknown = 0,
        ChallengeRequest,
        DeviceMountWaiting,
        DeviceSelecting,
        DeviceRequest,
        RemoteRequesting,
        FinalizeRequest,
        Finished,
    }
}
