/*
 * Holds the options for creating a credential and builds them from a CBOR map with WebAuthn-style
 * keys such as "rp", "user", "challenge" and "pubKeyCredParams". Nested parts are delegated to
 * each type's own FromCbor. Enum values are decoded from their string names. Extensions is never
 * read from CBOR and stays null unless the caller sets it.
 */
using Misaria.Norterel.Fido2.Extensions;
using PeterO.Cbor;
using System.Collections.Generic;
using System.Text;
using Misaria.Norterel.Fido2.Utils.Cbor;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PublicKeyCredentialCreationOptions
    {
        public PublicKeyCredentialRpEntity Rp { get; set; }
        
        public PublicKeyCredentialUserEntity User { get; set; }

        public byte[] Challenge { get; set; }

        public PublicKeyCredentialParameters[] PubKeyCredParams { get; set; }

        public long Timeout { get; set; }

        public PublicKeyCredentialDescriptor[] ExcludeCredentials { get; set; }

        public AuthenticatorSelectionCriteria AuthenticatorSelection { get; set; }

        public AttestationConveyancePreference AttestationConveyancePreference { get; set; }

        public Dictionary<string, object> Extensions { get; set; }

        /// <summary>
        /// The TUser type parameter lets callers read the "user" entry into a subclass of
        /// PublicKeyCredentialUserEntity. A new TUser is created and filled through ReadUserCbor,
        /// which returns the typed entity rather than the base type.
        /// </summary>
        public static PublicKeyCredentialCreationOptions FromCbor<TUser>(CBORObject cbor) where TUser: PublicKeyCredentialUserEntity, new() {
            
            PublicKeyCredentialCreationOptions po = new PublicKeyCredentialCreationOptions();

            po.Rp = PublicKeyCredentialRpEntity.FromCbor(cbor["rp"]);
            po.User = new TUser().ReadUserCbor(cbor["user"]);
            po.Timeout = cbor.GetLong("timeout");
            po.Challenge = cbor.GetByteArray("challenge");
            po.AttestationConveyancePreference = AttestationConveyancePreferenceExt.Decode(cbor.GetString("attestation"));
            po.PubKeyCredParams = cbor.GetArray<PublicKeyCredentialParameters>("pubKeyCredParams", PublicKeyCredentialParameters.FromCbor);
            po.ExcludeCredentials = cbor.GetArray<PublicKeyCredentialDescriptor>("excludeCredentials", PublicKeyCredentialDescriptor.FromCbor);
            po.AuthenticatorSelection = AuthenticatorSelectionCriteria.FromCbor(cbor["authenticatorSelection"]);

            return po;
        }
    }

}
