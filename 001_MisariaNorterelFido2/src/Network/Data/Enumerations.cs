namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// Whether the authenticator supports a client PIN and, if it does, whether one is set.
    /// </summary>
    public enum ClientPinStatus
    {
        // 2018.01.25
        // 2024.07.12

        NotSupported,

        NotSet,

        Required,
    }


    /// <summary>
    /// How the authenticator is attached to the client device.
    /// </summary>
    public enum AuthenticatorAttachment
    {
        // 2018.02.07
        // 2024.05.16

        Unknown,

        //
        // 非UAF用認証器
        //

        Platform,

        //
        // デュアルモードではない UAF用認証器

        //
        // TPM 相当
        // SE 相当
        //

        CrossPlatform,
    }


    /// <summary>
    /// How much attestation data is requested from the authenticator.
    /// </summary>
    public enum AttestationConveyancePreference
    {
        // 2018.01.20

        // UAFではない認証器の場合にクライアント側が設定する。

        None,

        Indirect,

        Direct,

        Enterprise,
    }


    /// <summary>
    /// The credential type; PublicKey is the only real value defined here.
    /// </summary>
    public enum PublicKeyCredentialType
    {
        // 2018.02.15

        Unknown,

        PublicKey,
    }


    /// <summary>
    /// Transports over which the client can reach an authenticator.
    /// </summary>
    public enum AuthenticatorTransport
    {
        // 2018.02.15

        Unknown,

        Usb,

        //
        // Near Field Communication
        //

        Nfc,

        Ble,

        Hybrid,
    }


    /// <summary>
    /// Whether user verification is demanded during an operation.
    /// </summary>
    public enum UserVerificationRequirement
    {
        // 2018.02.15
        // 2024.09.07

        // UAFではない認証器の場合の特別な取扱のために
        // Unknown を追加。

        Unknown,

        Required,

        Preferred,

        Discouraged,
    }


    /// <summary>
    /// Signature and key-agreement algorithms; Unknown marks a value that was not recognised.
    /// </summary>
    public enum Algorithm
    {
        // 2024.07.09

        Unknown,

        // RFC 5480
        ES256,

        // RFC 5480
        ES384,

        // RFC 5480
        ES512,

        // RFC 8017
        RS256,

        // RFC 8017
        RS384,

        // RFC 8017
        RS512,

        // RFC 8017
        PS256,

        // RFC 8017
        PS384,

        // RFC 8017
        PS512,

        ECDH_ES_HKDF256,

        RS1,

        // RFC 8032
        EdDSA,
    }

    /// <summary>
    /// COSE key type (kty).
    /// </summary>
    public enum CoseKeyType
    {
        EC2 = 2,
    }

    /// <summary>
    /// COSE elliptic curve (crv).
    /// </summary>
    public enum CoseCurve
    {
        P256 = 1,
    }
}
