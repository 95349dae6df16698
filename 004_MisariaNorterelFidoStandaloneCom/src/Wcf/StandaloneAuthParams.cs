/*
 * Holds authentication parameters that travel as JSON and are rebuilt with Deserialize. It builds
 * the get-operation client data by inserting Challenge and Origin verbatim into a fixed template.
 * For example, challenge abc and origin o give
 * {"type":"webauthn.get","challenge":"abc","origin":"o","crossOrigin":false}.
 */
using Newtonsoft.Json;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    /// <summary>authenticator-worker に渡す認証パラメータ（JSON）</summary>
    public class StandaloneAuthParams
    {
        public string RpId { get; set; }
        public string Challenge { get; set; }
        public string[] AllowCredentialIds { get; set; }
        public long Timeout { get; set; }
        public string Origin { get; set; }

        public string UserVerificationRequirement { get; set; }

        public static StandaloneAuthParams Deserialize(string json)
            => JsonConvert.DeserializeObject<StandaloneAuthParams>(json);

        /// <summary>
        /// robocralによる認証の際に、servo-client-agent.exe（FIDO WebAuthn Client MOC）から
        /// USBキーにassertionの署名依頼が飛ぶのでその際に使うJson文字列
        /// </summary>
        public string BuildClientDataJson()
            => "{\"type\":\"webauthn.get\",\"challenge\":\"" + this.Challenge +
               "\",\"origin\":\"" + this.Origin +

               "\",\"crossOrigin\":false}";
    }
}
