/*
 * WCF reply to a registration-parameter request: success flag, parameters as JSON text, error
 * message.
 */
using System.Runtime.Serialization;


namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    [DataContract]
    public class StandaloneRegisterParamResponse
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public string RegisterParameterJson { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
    }
}
