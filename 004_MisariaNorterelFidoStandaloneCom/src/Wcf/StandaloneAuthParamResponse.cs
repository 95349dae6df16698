/*
 * WCF reply to an authentication-parameter request: success flag, parameters as JSON text, error
 * message.
 */
using System.Runtime.Serialization;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    [DataContract]
    public class StandaloneAuthParamResponse
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public string AuthParameterJson { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
    }
}
