/*
 * WCF data contract carrying the raw byte fields of an assertion response: credential id, client
 * data JSON, authenticator data, signature and user handle.
 */
using System.Runtime.Serialization;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    [DataContract]
    public class StandaloneAssertionData
    {
        [DataMember] public byte[] CredentialId { get; set; }
        [DataMember] public byte[] ClientDataJson { get; set; }
        [DataMember] public byte[] AuthenticatorData { get; set; }
        [DataMember] public byte[] Signature { get; set; }
        [DataMember] public byte[] UserHandle { get; set; }
    }
}
