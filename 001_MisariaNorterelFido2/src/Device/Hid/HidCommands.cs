namespace Misaria.Norterel.Fido2.Device.Hid
{ 
    /// <summary>
    /// Every command other than Unknown has the top bit 0x80 set, which marks the first frame of a
    /// CTAPHID message.
    /// </summary>
    public enum HidCommands
    {
        Unknown = 0,       // Not part of spec
        Ping = 0x81,       // data1...data7609 (7609 bytes)
        Message = 0x83,   // raw message (apdu)
        Lock = 0x84,         // lock channel, data=Number of seconds to lock (max 10)
        Init = 0x86,         // data=8-byte nonce or 0 to generate a new channel id 
        Cbor = 0x90,         // data=tagged ctap-hid cbor encoding
        Cancel = 0x91,
        Wink = 0x88,         
        Error = 0xBF,         // data=one byte error code,
        KeepAlive = 0xBB,
    }
}
