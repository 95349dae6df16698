/*
 * Turns a CTAP authenticatorGetInfo response, a CBOR map keyed by integers 0x01–0x18, into a flat
 * object of the authenticator's capabilities and limits. Top-level keys fill the version,
 * extension, AAGUID, size-limit, protocol, transport and algorithm properties. Key 0x04 holds a
 * nested map of named options, which are read into booleans or small states. The integer and
 * boolean reads pass a default for keys the authenticator leaves out, and Certifications keeps its
 * raw CBOR. ToString lists the resulting properties for logging.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;
using Misaria.Norterel.Fido2.Utils.Object;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// https://fidoalliance.org/specs/fido-v2.0-id-20180227/fido-client-to-authenticator-protocol-v2.0-id-20180227.html#authenticatormakecredential
    /// https://fidoalliance.org/specs/fido-v2.1-rd-20210309/fido-client-to-authenticator-protocol-v2.1-rd-20210309.html#authenticatorGetInfo
    /// </summary>
    public class Ctap2AuthenticatorInfo
    {
        /// <summary>
        /// versions.
        /// </summary>
        public string[] Versions { get; set; }

        /// <summary>
        /// extensions.
        /// </summary>
        public string[] Extensions { get; set; }

        /// <summary>
        /// aaguid.
        /// </summary>
        public byte[] Aaguid { get; set; }

        /// <summary>
        /// options plat
        /// </summary>
        public bool IsPlatformDevice { get; set; }

        /// <summary>
        /// options rk
        /// </summary>
        public bool IsResidentKey { get; set; }

        /// <summary>
        /// options clientPin
        /// </summary>
        public ClientPinStatus ClientPin { get; set; }

        /// <summary>
        /// options up
        /// </summary>
        public bool UserPresence { get; set; }

        /// <summary>
        /// options uv
        /// </summary>
        public bool UserVerification { get; set; }

        /// <summary>
        /// options pinUvAuthToken
        /// </summary>
        public bool PinUvAuthToken { get; set; }

        /// <summary>
        /// options noMcGaPermissionsWithClientPin
        /// </summary>
        public bool NoMcGaPermissionsWithClientPin { get; set; }

        /// <summary>
        /// options largeBlobs
        /// </summary>
        public bool LargeBlobs { get; set; }

        /// <summary>
        /// options ep
        /// </summary>
        public bool? EnterpriseAttestation { get; set; }

        /// <summary>
        /// options bioEnroll
        /// </summary>
        public bool BioEnroll { get; set; }

        /// <summary>
        /// options userVerificationMgmtPreview
        /// </summary>
        public bool UvManagementPreview { get; set; }

        /// <summary>
        /// options uvBioEnroll
        /// </summary>
        public bool UvBioEnroll { get; set; }

        /// <summary>
        /// options authnrCfg
        /// </summary>
        public bool AuthenticatorConfig { get; set; }

        /// <summary>
        /// options uvAcfg
        /// </summary>
        public bool UvAuthenticatorConfig { get; set; }

        /// <summary>
        /// options credMgmt
        /// </summary>
        public bool CredentialManagement { get; set; }

        /// <summary>
        /// options credentialMgmtPreview
        /// </summary>
        public bool CredentialManagementPreview { get; set; }

        /// <summary>
        /// options setMinPINLength
        /// </summary>
        public bool SetMinPinLength { get; set; }

        /// <summary>
        /// options makeCredUvNotRqd
        /// </summary>
        public bool MakeCredentialUvNotRequired { get; set; }

        /// <summary>
        /// options alwaysUv
        /// </summary>
        public bool AlwaysUserVerification { get; set; }

        /// <summary>
        /// maxMsgSize.
        /// </summary>
        public int MaxMsgSize { get; set; }

        /// <summary>
        /// pinProtocols.
        /// </summary>
        public int[] PinProtocols { get; set; }

        /// <summary>
        /// maxCredentialCountInList.
        /// </summary>
        public int MaxCredentialCountInList { get; set; }

        /// <summary>
        /// maxCredentialIdLength.
        /// </summary>
        public int MaxCredentialIdLength { get; set; }

        /// <summary>
        /// transports.
        /// </summary>
        public string[] Transports { get; set; }

        /// <summary>
        /// algorithms.
        /// </summary>
        public PublicKeyCredentialParameters[] Algorithms { get; set; }

        /// <summary>
        /// maxSerializedLargeBlobArray.
        /// </summary>
        public int MaxSerializedLargeBlobArray { get;  set; }

        /// <summary>
        /// forcePINChange.
        /// </summary>
        public bool ForcePinChange { get; set; }

        /// <summary>
        /// minPINLength.
        /// </summary>
        public int MinPinLength { get; set; }

        /// <summary>
        /// firmwareVersion.
        /// </summary>
        public int FirmwareVersion { get; set; }

        /// <summary>
        /// maxCredBlobLength.
        /// </summary>
        public int MaxCredBlobLength { get; set; }

        /// <summary>
        /// maxRPIDsForSetMinPINLength.
        /// </summary>
        public int MaxRpIdsForSetMinPinLength { get; set; }

        /// <summary>
        /// preferredPlatformUvAttempts.
        /// </summary>
        public int PreferredPlatformUvAttempts { get; set; }

        /// <summary>
        /// uvModality.
        /// </summary>
        public int UvModality { get; set; }

        /// <summary>
        /// certifications.
        /// </summary>
        public CBORObject Certifications { get; set; }

        /// <summary>
        /// remainingDiscoverableCredentials.
        /// </summary>
        public int RemainingDiscoverableCredentials { get; set; }

        /// <summary>
        /// vendorPrototypeConfigCommands.
        /// </summary>
        public int[] VendorPrototypeConfigCommands { get; set; }

        /// <summary>
        /// attestationFormats.
        /// </summary>
        public string[] AttestationFormats { get; set; }

        /// <summary>
        /// uvCountSinceLastPinEntry.
        /// </summary>
        public int UvCountSinceLastPinEntry { get; set; }

        /// <summary>
        /// longTouchForReset.
        /// </summary>
        public bool LongTouchForReset { get; set; }

        /// <summary>
        /// The map layout follows authenticatorGetInfo: 0x01 versions, 0x02 extensions, 0x03
        /// aaguid, 0x04 options, 0x05 maxMsgSize, 0x06 pinProtocols, 0x07 maxCredentialCountInList,
        /// 0x08 maxCredentialIdLength, 0x09 transports, 0x0A algorithms, and so on up to 0x18
        /// longTouchForReset. Scalar reads pass 0 or false as their default. Array reads go through
        /// GetArray, which applies the lambda to each element; algorithm entries become
        /// PublicKeyCredentialParameters objects.
        /// </summary>
        public static Ctap2AuthenticatorInfo FromCbor(CBORObject cbor)
        {
            // The options map is looked up by the integer key 0x04, while the options inside it
            // use string keys.
            var options = cbor[CBORObject.FromObject(0x04)];
            if (options == null)
            {
                // An empty map stands in for missing options, so every option lookup below still
                // runs against a map and lands on its default.
                options = CBORObject.NewMap();
            }
            // Most options pass false as their default, but "up" passes true. The "clientPin"
            // option has three states: no key gives NotSupported, true gives Required and false
            // gives NotSet. The "ep" option stays nullable, so an absent key gives null while a
            // present key gives its boolean. This keeps "not reported" separate from "reported as
            // false". Certifications at 0x13 is copied as the raw CBOR value, or null when absent.
            // Vendor prototype command items are each read with a default of 0.
            var res = new Ctap2AuthenticatorInfo()
            {
                Versions = cbor.GetArray(0x01, (itemCbor) => { return itemCbor.GetString(); }),
                Extensions = cbor.GetArray(0x02, (itemCbor) => { return itemCbor.GetString(); }),
                Aaguid = cbor.GetByteArray(0x03),
                MaxMsgSize = cbor.GetInt(0x05, 0),
                PinProtocols = cbor.GetArray(0x06, (itemCbor) => { return itemCbor.GetInt(); }),
                IsPlatformDevice = options.GetBool("plat", false),
                IsResidentKey = options.GetBool("rk", false),
                ClientPin = options["clientPin"] == null ? ClientPinStatus.NotSupported :
                                                           options.GetBool("clientPin") ? ClientPinStatus.Required : ClientPinStatus.NotSet,
                UserPresence = options.GetBool("up", true),
                UserVerification = options.GetBool("uv", false),
                PinUvAuthToken = options.GetBool("pinUvAuthToken", false),
                NoMcGaPermissionsWithClientPin = options.GetBool("noMcGaPermissionsWithClientPin", false),
                LargeBlobs = options.GetBool("largeBlobs", false),
                EnterpriseAttestation = options.ContainsKey("ep") ? options.GetBool("ep", false) : (bool?)null,
                BioEnroll = options.GetBool("bioEnroll", false),
                UvManagementPreview = options.GetBool("userVerificationMgmtPreview", false),
                UvBioEnroll = options.GetBool("uvBioEnroll", false),
                AuthenticatorConfig = options.GetBool("authnrCfg", false),
                UvAuthenticatorConfig = options.GetBool("uvAcfg", false),
                CredentialManagement = options.GetBool("credMgmt", false),
                CredentialManagementPreview = options.GetBool("credentialMgmtPreview", false),
                SetMinPinLength = options.GetBool("setMinPINLength", false),
                MakeCredentialUvNotRequired = options.GetBool("makeCredUvNotRqd", false),
                AlwaysUserVerification = options.GetBool("alwaysUv", false),
                MaxCredentialCountInList = cbor.GetInt(0x07, 0),
                MaxCredentialIdLength = cbor.GetInt(0x08, 0),
                Transports = cbor.GetArray(0x09, (itemCbor) => { return itemCbor.GetString(); }),
                Algorithms = cbor.GetArray(0x0A, (itemCbor) => { return PublicKeyCredentialParameters.FromCbor(itemCbor); }),
                MaxSerializedLargeBlobArray = cbor.GetInt(0x0B, 0),
                ForcePinChange = cbor.GetBool(0x0C, false),
                MinPinLength = cbor.GetInt(0x0D, 0),
                FirmwareVersion = cbor.GetInt(0x0E, 0),
                MaxCredBlobLength = cbor.GetInt(0x0F, 0),
                MaxRpIdsForSetMinPinLength = cbor.GetInt(0x10, 0),
                PreferredPlatformUvAttempts = cbor.GetInt(0x11, 0),
                UvModality = cbor.GetInt(0x12, 0),
                Certifications = cbor[CBORObject.FromObject(0x13)],
                RemainingDiscoverableCredentials = cbor.GetInt(0x14, 0),
                VendorPrototypeConfigCommands = cbor.GetArray(0x15, (itemCbor) => { return itemCbor.GetInt(0); }),
                AttestationFormats = cbor.GetArray(0x16, (itemCbor) => { return itemCbor.GetString(); }),
                UvCountSinceLastPinEntry = cbor.GetInt(0x17, 0),
                LongTouchForReset = cbor.GetBool(0x18, false)
            };
            // The result is a new object each call; cbor itself is not modified.
            return res;
        }
        
        /// <summary>
        /// Delegates to the ToStringProperties extension, so new properties appear in the output
        /// without editing this method.
        /// </summary>
        public override string ToString()
        {
            return this.ToStringProperties();
        }

    }
}
