using Misaria.Norterel.Fido2.Utils.Cbor;
using PeterO.Cbor;
using System.Collections.Generic;
using System.Text;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PublicKeyCredentialRequestOptions
    {
        public byte[] Challenge { get; set; }

        /// <summary>
        /// Gets or sets the Timeout in milliseconds.
        /// </summary>
        public long Timeout { get; set; }

        /// <summary>
        /// Gets or sets the relying party id.
        /// </summary>
        public string RpId { get; set; }

        /// <summary>
        /// Gets or sets the allowed credentials for this request.
        /// </summary>
        public PublicKeyCredentialDescriptor[] AllowCredentials { get; set; }

        /// <summary>
        /// Gets or sets the User Verification Requirement
        /// </summary>
        public UserVerificationRequirement UserVerification { get; set; }

        public Dictionary<string, object> Extensions { get; set; }

        /// <summary>
        /// Decode maps any string outside its name map, null included, to
        /// UserVerificationRequirement.Unknown.
        /// </summary>
        public static PublicKeyCredentialRequestOptions FromCbor(CBORObject cbor) {
            // AllowCredentials entries are parsed with the base descriptor reader, so each one is
            // a plain PublicKeyCredentialDescriptor.
            return new PublicKeyCredentialRequestOptions() {
                Challenge = cbor.GetByteArray("challenge"),
                Timeout = cbor.GetLong("timeout"),
                RpId = cbor.GetString("rpId"),
                AllowCredentials = cbor.GetArray<PublicKeyCredentialDescriptor>("allowCredentials", PublicKeyCredentialDescriptor.FromCbor),
                UserVerification = UserVerificationRequirementExt.Decode(cbor.GetString("userVerification"))
            };
        }
    }
}
