/*
 * Event data that carries three settable strings: a device key, an account name and an
 * authenticator name.
 */
namespace Misaria.Norterel.FidoStandalone.Service.Wcf
{
    using System;

    public class LoggedOnDeviceEventArgs : EventArgs
    {
        public string DeviceKey { get; set; }
        public string AccountName { get; set; }
        public string AuthenticatorName { get; set; }
    }
}
