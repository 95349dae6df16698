/*
 * WCF snapshot of the recovery-code set: issued flag, remaining and total counts, and an issue
 * time that may be null.
 */
using System;
using System.Runtime.Serialization;


namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    [DataContract]
    public class StandaloneRecoveryCodeStatus
    {
        [DataMember] public bool Issued { get; set; }

        [DataMember] public int Remaining { get; set; }

        [DataMember] public int Total { get; set; }

        [DataMember] public DateTime? IssuedAt { get; set; }
    }
}
