/*
 * WCF result of registering a master key: success flag, the new credential id, an error message
 * and an error category.
 */
using System.Runtime.Serialization;


namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    [DataContract]
    public class StandaloneMasterRegisterResult
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string CredentialId { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>エラー分類。常はNone。</summary>
        [DataMember]
        public MasterRegisterErrorKind ErrorKind { get; set; }
    }
}
