/*
 * Builds the integer-keyed CBOR map for a PIN request. Callers set the public properties and then
 * call ToCbor, which always writes the protocol and subcommand entries and adds each optional
 * entry only when its property is non-null or has a value. The static label objects serve as the
 * map keys, numbered 1 to 10, and every instance shares them.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fido2.Device.Pin.Data
{
    public class PinV1RequestData
    {
        /// <summary>
        /// The map keys are CBOR integers rather than strings, so each number fixes one field's
        /// slot in the encoded map.
        /// </summary>
        readonly static CBORObject PinProtocolLabel = CBORObject.FromObject(1);
        readonly static CBORObject SubCommandLabel = CBORObject.FromObject(2);
        readonly static CBORObject KeyAgreementLabel = CBORObject.FromObject(3);
        readonly static CBORObject PinAuthLabel = CBORObject.FromObject(4);
        readonly static CBORObject NewPinEncLabel = CBORObject.FromObject(5);
        readonly static CBORObject PinHashEncLabel = CBORObject.FromObject(6);
        readonly static CBORObject GetKeyAgreementLabel = CBORObject.FromObject(7);
        readonly static CBORObject GetRetriesLabel = CBORObject.FromObject(8);
        readonly static CBORObject PermissionsLabel = CBORObject.FromObject(9);
        readonly static CBORObject RpIdLabel = CBORObject.FromObject(10);

        /// <summary>
        /// This is encoded even when it is left at its default of 0, because ToCbor never omits it.
        /// </summary>
        public int PinProtocol { get; set; }
        public PinV1Command SubCommand { get; set; }
        public EccKey KeyAgreement { get; set; }
        public byte[] PinUvAuthParam { get; set; }
        public byte[] NewPinEnc { get; set; }
        public byte[] PinHashEnc { get; set; }
        /// <summary>
        /// These are nullable so that an unset flag is left out of the map, while false is still
        /// written as an explicit entry.
        /// </summary>
        public bool? GetKeyAgreement { get; set; }
        public bool? GetRetries { get; set; }
        public uint? Permissions { get; set; }
        public string RpId { get; set; }

        public CBORObject ToCbor()
        {
            CBORObject encoded = CBORObject.NewMap();

            encoded[PinProtocolLabel] = CBORObject.FromObject(PinProtocol);
            encoded[SubCommandLabel] = CBORObject.FromObject(SubCommand.GetCode());

            // The key is nested as its own CBOR structure through EccKey.ToCbor, not stored as a
            // byte string.
            if (KeyAgreement != null) { encoded[KeyAgreementLabel] = KeyAgreement.ToCbor(); }
            if (PinUvAuthParam != null) { encoded[PinAuthLabel] = CBORObject.FromObject(PinUvAuthParam); }
            if (NewPinEnc != null) { encoded[NewPinEncLabel] = CBORObject.FromObject(NewPinEnc); }
            if (PinHashEnc != null) { encoded[PinHashEncLabel] = CBORObject.FromObject(PinHashEnc); }
            if (GetKeyAgreement.HasValue) { encoded[GetKeyAgreementLabel] = CBORObject.FromObject(GetKeyAgreement.Value); }
            if (GetRetries.HasValue) { encoded[GetRetriesLabel] = CBORObject.FromObject(GetRetries.Value); }
            if (Permissions.HasValue) {
                if (Permissions.HasValue) { encoded[PermissionsLabel] = CBORObject.FromObject(Permissions.Value); }
            }
            // A null RpId leaves the entry out, but an empty string is still written.
            if (RpId != null) { encoded[RpIdLabel] = CBORObject.FromObject(RpId); }

            // Callers receive the map object, not encoded bytes, so serializing it is left to
            // them.
            return encoded;
        }
    }
}
