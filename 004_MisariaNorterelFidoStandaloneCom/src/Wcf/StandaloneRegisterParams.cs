/*
 * Holds registration parameters that travel as JSON and are rebuilt with Deserialize. It builds
 * client data the same way as the authentication variant, inserting Challenge and Origin verbatim
 * into a fixed template. Here the type is webauthn.create and crossOrigin is false, so challenge
 * abc and origin o give
 * {"type":"webauthn.create","challenge":"abc","origin":"o","crossOrigin":false}.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    /// <summary>authenticator-worker に渡す認証パラメータ（JSON）</summary>
    public class StandaloneRegisterParams
    {
        public string RpId { get; set; }
        public string RpName { get; set; }
        public string Challenge { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string UserDisplayName { get; set; }
        public long Timeout { get; set; }
        public string[] ExcludeCredentials { get; set; }
        public string Origin { get; set; }

        public string UserVerificationRequirement  { get; set; }


        public static StandaloneRegisterParams Deserialize(string json)
            => JsonConvert.DeserializeObject<StandaloneRegisterParams>(json);
        public string BuildClientDataJson()
            => "{\"type\":\"webauthn.create\",\"challenge\":\"" + this.Challenge +
               "\",\"origin\":\"" + this.Origin +

               "\",\"crossOrigin\":false}";
    }
}
