/*
 * Reads WebAuthn authenticator selection criteria from a CBOR map with string keys: a user
 * verification requirement and a resident-key boolean.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;

using AuthenticatorAttachment = Misaria.Norterel.Fido2.Network.Data.AuthenticatorAttachment;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// AuthenticatorSelectionCriteria.
    /// </summary>
    public  class AuthenticatorSelectionCriteria
    {
        /// <summary>
        /// AuthenticatorAttachment.
        /// </summary>
        public AuthenticatorAttachment AuthenticatorAttachment { get; set; }

        /// <summary>
        /// RequireResidentKey.
        /// </summary>
        public bool RequireResidentKey { get; set; }

        /// <summary>
        /// UserVerification.
        /// </summary>
        public UserVerificationRequirement UserVerification { get; set; }

        /// <summary>
        /// Public entry point that runs the shared parser with T fixed to this class.
        /// </summary>
        public static AuthenticatorSelectionCriteria FromCbor(CBORObject cbor) 
        {
            return AuthenticatorSelectionCriteria.FromCbor<AuthenticatorSelectionCriteria>(cbor);
        }

        /// <summary>
        /// AuthenticatorAttachment is never read here, so it stays at its enum default. The user
        /// verification string is mapped to an enum by UserVerificationRequirementExt.Decode.
        /// </summary>
        protected static T FromCbor<T>(CBORObject cbor) where T : AuthenticatorSelectionCriteria, new()
        {
            var res = new T()
            {
                UserVerification = UserVerificationRequirementExt.Decode(cbor.GetString("userVerification")),
                RequireResidentKey = cbor.GetBool("requireResidentKey")
            };
            return res;
        }

    }
}
