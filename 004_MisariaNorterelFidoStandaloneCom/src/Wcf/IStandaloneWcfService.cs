/*
 * Declares the WCF service contract for requesting challenges, verifying assertions, registering
 * credentials for a user or a master device, managing recovery codes and saving settings. It also
 * declares the error kinds returned for master device registration. Registration is split into a
 * Start call, which returns parameters, and a Finish call, which submits attestation data. Several
 * administrative operations also take an adminToken argument. NotifyLoggedOnDevice is one-way, so
 * its caller gets no reply and no fault.
 */
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    [ServiceContract]
    public interface IStandaloneWcfService
    {
        [OperationContract]
        StandaloneAuthParamResponse RequestChallenge(string userId);

        [OperationContract]
        StandaloneVerifyResult VerifyAssertion(string userId, StandaloneAssertionData assertionData, string clientName);

        [OperationContract]
        StandaloneRegisterParamResponse StartRegister(string userId);

        [OperationContract]
        bool FinishRegister(string userId, StandaloneAttestationData attestationData);

        [OperationContract]
        StandaloneRegisterParamResponse StartRegisterForUser(string targetUserId);

        [OperationContract]
        bool DeleteCredential(string userId, string credentialId, string adminToken);

        [OperationContract]
        StandaloneRegisterParamResponse StartRegisterForMaster(string adminToken);

        [OperationContract]
        StandaloneMasterRegisterResult FinishRegisterForMaster(StandaloneAttestationData attestationData, string deviceName, string operatorSid);

        [OperationContract]
        bool RemoveMasterDevice(string credentialId, string operatorSid, string adminToken);

        [OperationContract]
        bool UpdateMasterDeviceName(string credentialId, string newName, string operatorSid, string adminToken);

        [OperationContract]
        StandaloneRecoveryCodeIssueResult IssueRecoveryCodes(string issuerSid, int count, string adminToken);

        [OperationContract]
        bool RevokeRecoveryCodes(string issuerSid, string adminToken);

        [OperationContract]
        StandaloneRecoveryCodeStatus GetRecoveryCodeStatus();

        /// <summary>
        /// Verifying a recovery code and confirming it as used are separate operations, and both
        /// take clientName and forUserId.
        /// </summary>
        [OperationContract]
        StandaloneVerifyResult VerifyRecoveryCode(string code, string clientName, string forUserId);

        [OperationContract]
        bool ConfirmRecoveryCodeUsed(string codeId, string clientName, string forUserId);

        [OperationContract]
        bool SaveSettings(string settingsJson, string adminToken);

        [OperationContract(IsOneWay = true)]
        void NotifyLoggedOnDevice(string deviceKey, string accountName, string authenticatorName);
    }

    /// <summary>
    /// The members before Other take the values 0 through 5 in declaration order.
    /// </summary>
    [DataContract]
    public enum MasterRegisterErrorKind
    {
        [EnumMember]
        None,

        [EnumMember]
        MaxCountExceeded,

        [EnumMember]
        DuplicateCredential,

        [EnumMember]
        UvNotPresent,

        [EnumMember]
        AttestationInvalid,

        [EnumMember]
        IOError,

        /// <summary>
        /// Other is fixed at 99, so adding a member before it does not change its value.
        /// </summary>
        [EnumMember]
        Other = 99
    }
}
