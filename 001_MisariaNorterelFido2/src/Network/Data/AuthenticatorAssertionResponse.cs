/*
 * Reads and writes a CTAP authenticatorGetAssertion response held as a CBOR map keyed by small
 * integers: 1 credential, 2 authenticator data, 3 signature, 4 user, 5 number of credentials.
 * FromCbor turns that map into properties, decoding the authenticator data bytes through
 * AuthenticatorData.Decode and the user through whatever TUser type the caller supplies. ToCbor
 * builds the map again from the properties, re-encoding the authenticator data with
 * AuthenticatorData.Encode. The two-parameter FromCbor is the shared parser, so a subclass can get
 * its own type back filled in by the same label lookups.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// Parse authenticatorGetAssertionResponse.
    /// </summary>
    public class AuthenticatorAssertionResponse
    {
        private static readonly CBORObject AuthenticatorDataLabel = CBORObject.FromObject(2);
        private static readonly CBORObject SignatureLabel = CBORObject.FromObject(3);
        private static readonly CBORObject UserLabel = CBORObject.FromObject(4);
        private static readonly CBORObject CredentialLabel = CBORObject.FromObject(1);
        private static readonly CBORObject NumberOfCredentialsLabel = CBORObject.FromObject(5);

        public AuthenticatorData AuthenticatorData { get; set; }
        public byte[] Signature { get; set; }
        public PublicKeyCredentialUserEntity User { get; set; }
        public PublicKeyCredentialDescriptor Credential { get; set; }
        public int? NumberOfCredentials { get; set; }


        /// <summary>
        /// Entry point for the base type: forwards to the shared parser with T fixed to
        /// AuthenticatorAssertionResponse, so TUser alone picks how the user map is read.
        /// </summary>
        public static AuthenticatorAssertionResponse FromCbor<TUser>(CBORObject cbor) 
            where TUser : PublicKeyCredentialUserEntity, new()
        {
            return AuthenticatorAssertionResponse.FromCbor<AuthenticatorAssertionResponse, TUser>(cbor);
        }


        /// <summary>
        /// Shared parser for subclasses: T lets a derived response reuse these label lookups.
        /// Authenticator data and signature must be present, while credential, user and number of
        /// credentials may be absent and stay null.
        /// </summary>
        protected static T FromCbor<T, TUser>(CBORObject cbor) 
            where T : AuthenticatorAssertionResponse, new() 
            where TUser : PublicKeyCredentialUserEntity, new()
        {
            // TUser is created empty and then fills itself from the user map through ReadUserCbor,
            // whose result becomes User.
            var res = new T()
            {
                AuthenticatorData = AuthenticatorData.Decode(CborObjectExt.GetByteArray(cbor[AuthenticatorDataLabel])),
                Signature = CborObjectExt.GetByteArray(cbor[SignatureLabel]),
                User = cbor.ContainsKey(UserLabel) ? new TUser().ReadUserCbor(cbor[UserLabel]) : null,
                Credential = cbor.ContainsKey(CredentialLabel) ? PublicKeyCredentialDescriptor.FromCbor(cbor[CredentialLabel]) : null,
                NumberOfCredentials = cbor.ContainsKey(NumberOfCredentialsLabel) ? cbor[NumberOfCredentialsLabel].GetInt() : (int?)null
            };
            return res;
        }

        public CBORObject ToCbor()
        {
            var cbor = CBORObject.NewMap();
            // The authenticator data goes back out as a CBOR byte string produced by Encode, not
            // as a nested map.
            cbor[AuthenticatorDataLabel] = CBORObject.FromObject(AuthenticatorData.Encode());
            cbor[SignatureLabel] = CBORObject.FromObject(Signature);
            // User and NumberOfCredentials are left out of the map when null.
            if (User != null)
                cbor[UserLabel] = User.ToCbor() ;
            // Credential behaves differently: its key is always written, holding CBOR null when
            // there is no descriptor.
            cbor[CredentialLabel] = Credential != null ? Credential.ToCbor() : CBORObject.Null;
            if (NumberOfCredentials != null)
                cbor[NumberOfCredentialsLabel] = CBORObject.FromObject(NumberOfCredentials);
            return cbor;
        }

    }
}
