/*
 * Builds the client data JSON for WebAuthn registration and authentication: a fixed prefix plus
 * the operation type is parsed into a JObject, then the challenge and origin are added and the
 * object is serialized compactly.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;

namespace Misaria.Norterel.Fido2.Network
{
    public class WebAuthnClientDataGenerators : IClientDataGenerator
    {
        /// <summary>
        /// An unclosed object fragment that is never valid JSON alone; each method appends the type
        /// member and the closing brace before parsing.
        /// </summary>
        private const string INIT_CLIENT_DATA_JSON = "{\"clientExtensions\":{ },\"hashAlgorithm\":\"SHA-256\",";

        #region Compose client data
        /// <summary>
        /// See: https://www.w3.org/TR/webauthn/#dictdef-collectedclientdata
        /// </summary>
        public string GenerateAuthenticateClientData(byte[] challenge, string origin)
        {
            JObject obj = JObject.Parse(INIT_CLIENT_DATA_JSON +
                "\"type\":\"" + WebAuthnClientDataTypeExt.GetStringValue(WebAuthnClientDataType.Authenticate) + "\"}");
            // The challenge is stored as the string WebSafeBase64Converter.Encode returns, and the
            // origin is stored verbatim.
            obj["challenge"] = WebSafeBase64Converter.Encode(challenge);
            obj["origin"] = origin;

            return obj.ToString(Formatting.None);
        }

        /// <summary>
        /// See: https://www.w3.org/TR/webauthn/#dictdef-collectedclientdata
        /// </summary>
        public string GenerateRegisterClientData(byte[] challenge, string origin)
        {
            JObject obj = JObject.Parse(INIT_CLIENT_DATA_JSON +
                "\"type\":\"" + WebAuthnClientDataTypeExt.GetStringValue(WebAuthnClientDataType.Register) + "\"}");
            obj["challenge"] = WebSafeBase64Converter.Encode(challenge);
            obj["origin"] = origin;

            return obj.ToString(Formatting.None);
        }
        #endregion
    }
}
