/*
 * WCF data contract carrying the raw registration response bytes: credential id, client data JSON
 * and attestation object.
 */
using System.Runtime.Serialization;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    [DataContract]
    public class StandaloneAttestationData
    {
        [DataMember] public byte[] CredentialId { get; set; }
        [DataMember] public byte[] ClientDataJson { get; set; }
        [DataMember] public byte[] AttestationObject { get; set; }
    }
}
