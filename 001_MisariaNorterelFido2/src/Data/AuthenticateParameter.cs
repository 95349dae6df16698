/*
 * Holds the inputs for an assertion and can derive registration inputs from them.
 * GetClientDataJson hands the request challenge and origin to the injected generator.
 * ToRegParameter builds a RegisterParameter that keeps the same app id, origin and generator and
 * fills its creation options from RequestOptions.
 */
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fido2.Data
{
    public class AuthenticateParameter
    {
        public PublicKeyCredentialRequestOptions RequestOptions { get; set; }
        public string AppId { get; set; }
        public string Origin { get; set; }
        public IClientDataGenerator ClientDataGenerator { get; set; }

        public string GetClientDataJson()
        {
            // Needs ClientDataGenerator and RequestOptions set; only the challenge and origin
            // reach the generator.
            return ClientDataGenerator.GenerateAuthenticateClientData(RequestOptions.Challenge, Origin);
        }

        /// <summary>
        /// The allow list becomes the exclude list, and a null or empty allow list sets
        /// RequireResidentKey to true. A non-null uv wins over RequestOptions.UserVerification; a
        /// null uv keeps the request's value.
        /// </summary>
        public RegisterParameter ToRegParameter(PublicKeyCredentialUserEntity user, UserVerificationRequirement? uv = null)
        {
            RegisterParameter result = new RegisterParameter
            {
                AppId = AppId,
                ClientDataGenerator = ClientDataGenerator,
                Origin = Origin,
                CreationOptions = new PublicKeyCredentialCreationOptions
                {
                    AttestationConveyancePreference = AttestationConveyancePreference.None,
                    AuthenticatorSelection = new AuthenticatorSelectionCriteria()
                    {
                        RequireResidentKey =
                            RequestOptions.AllowCredentials == null || RequestOptions.AllowCredentials.Length == 0,
                        UserVerification = uv ?? RequestOptions.UserVerification
                    },
                    Challenge = RequestOptions.Challenge,
                    ExcludeCredentials = RequestOptions.AllowCredentials,
                    Extensions = null,
                    Rp = new PublicKeyCredentialRpEntity { Id = RequestOptions.RpId, Name = Origin },
                    Timeout = RequestOptions.Timeout,
                    User = user,
                    PubKeyCredParams = new PublicKeyCredentialParameters[]
                    {
                            new PublicKeyCredentialParameters
                            {
                                // Only ES256 is offered as the key algorithm, and attestation is
                                // set to None.
                                Algorithm = Algorithm.ES256,
                                Type = PublicKeyCredentialType.PublicKey
                            },
                    }
                }
            };

            return result;
        }
    }
}
