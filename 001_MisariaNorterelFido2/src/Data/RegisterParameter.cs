/*
 * Holds the inputs for a registration and can derive assertion inputs from them. GetClientDataJson
 * uses the generator's register variant with the creation challenge and origin.
 */
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fido2.Data
{
    public class RegisterParameter
    {
        public PublicKeyCredentialCreationOptions CreationOptions { get; set; }
        public string AppId { get; set; }
        public string Origin { get; set; }
        public IClientDataGenerator ClientDataGenerator { get; set; }

        /// <summary>
        /// The exclude list becomes the allow list, and the challenge, extensions, rp id and
        /// timeout are copied over so the assertion reuses them. CreationOptions and its Rp must be
        /// non-null.
        /// </summary>
        public AuthenticateParameter ToAuthParameter(UserVerificationRequirement uv) 
        {
            var result = new AuthenticateParameter
            {
                AppId = AppId,
                ClientDataGenerator = ClientDataGenerator,
                Origin = Origin,
                RequestOptions = new PublicKeyCredentialRequestOptions
                {
                    AllowCredentials = CreationOptions.ExcludeCredentials,
                    Challenge = CreationOptions.Challenge,
                    Extensions = CreationOptions.Extensions,
                    RpId = CreationOptions.Rp.Id,
                    Timeout = CreationOptions.Timeout,
                    UserVerification = uv
                }
            };
            return result;
        }

        public string GetClientDataJson()
        {
            return ClientDataGenerator.GenerateRegisterClientData(CreationOptions.Challenge, Origin);
        }
    }
}
