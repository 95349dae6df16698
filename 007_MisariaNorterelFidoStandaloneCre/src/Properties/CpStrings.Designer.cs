namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Properties {
    /// <summary>
    ///   厳密に型指定されたリソース クラスなどを検索するためのリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class CpStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CpStrings() {
        }
        
        /// <summary>
        ///   このクラスが使用するキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Misaria.Norterel.FidoStandalone.CredentialProvider.Properties.CpStrings", typeof(CpStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AccountNotFound {
            get {
                return ResourceManager.GetString("AccountNotFound", resourceCulture);
            }
        }
        
        internal static string BackToAccountInput {
            get {
                return ResourceManager.GetString("BackToAccountInput", resourceCulture);
            }
        }
        
        internal static string BackToNormalAuth {
            get {
                return ResourceManager.GetString("BackToNormalAuth", resourceCulture);
            }
        }
        
        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        internal static string Canceled {
            get {
                return ResourceManager.GetString("Canceled", resourceCulture);
            }
        }
        
        internal static string LogonNotCompletedAuthenticateAgain {
            get {
                return ResourceManager.GetString("LogonNotCompletedAuthenticateAgain", resourceCulture);
            }
        }
        
        internal static string ChangePassword {
            get {
                return ResourceManager.GetString("ChangePassword", resourceCulture);
            }
        }
        
        internal static string ConfirmRecoveryCode {
            get {
                return ResourceManager.GetString("ConfirmRecoveryCode", resourceCulture);
            }
        }
        
        internal static string ConnectFidoKey {
            get {
                return ResourceManager.GetString("ConnectFidoKey", resourceCulture);
            }
        }
        
        internal static string EnterAccountId {
            get {
                return ResourceManager.GetString("EnterAccountId", resourceCulture);
            }
        }
        
        internal static string SignInToFormat {
            get {
                return ResourceManager.GetString("SignInToFormat", resourceCulture);
            }
        }
        
        internal static string SignInToAzureAd {
            get {
                return ResourceManager.GetString("SignInToAzureAd", resourceCulture);
            }
        }
        
        internal static string EnterFidoKeyPin {
            get {
                return ResourceManager.GetString("EnterFidoKeyPin", resourceCulture);
            }
        }
        
        internal static string EnterNewPinAndConfirm {
            get {
                return ResourceManager.GetString("EnterNewPinAndConfirm", resourceCulture);
            }
        }
        
        internal static string EnterPassword {
            get {
                return ResourceManager.GetString("EnterPassword", resourceCulture);
            }
        }
        
        internal static string EnterPasswordToRegister {
            get {
                return ResourceManager.GetString("EnterPasswordToRegister", resourceCulture);
            }
        }
        
        internal static string EnterRecoveryCode {
            get {
                return ResourceManager.GetString("EnterRecoveryCode", resourceCulture);
            }
        }
        
        internal static string LogonWithRecoveryCode {
            get {
                return ResourceManager.GetString("LogonWithRecoveryCode", resourceCulture);
            }
        }
        
        internal static string NewPasswordMismatch {
            get {
                return ResourceManager.GetString("NewPasswordMismatch", resourceCulture);
            }
        }
        
        internal static string NewPinMismatch {
            get {
                return ResourceManager.GetString("NewPinMismatch", resourceCulture);
            }
        }
        
        internal static string Next {
            get {
                return ResourceManager.GetString("Next", resourceCulture);
            }
        }
        
        internal static string NoFidoCredentialForAccount {
            get {
                return ResourceManager.GetString("NoFidoCredentialForAccount", resourceCulture);
            }
        }
        
        internal static string PasswordChangeFailedReenter {
            get {
                return ResourceManager.GetString("PasswordChangeFailedReenter", resourceCulture);
            }
        }
        
        internal static string PasswordExpiredEnterNew {
            get {
                return ResourceManager.GetString("PasswordExpiredEnterNew", resourceCulture);
            }
        }
        
        internal static string PasswordChangeRequiredEnterNew {
            get {
                return ResourceManager.GetString("PasswordChangeRequiredEnterNew", resourceCulture);
            }
        }
        
        internal static string PasswordExpiredSelectUser {
            get {
                return ResourceManager.GetString("PasswordExpiredSelectUser", resourceCulture);
            }
        }
        
        internal static string PinMinLength {
            get {
                return ResourceManager.GetString("PinMinLength", resourceCulture);
            }
        }
        
        internal static string RecoveryCodeVerifiedEnterPassword {
            get {
                return ResourceManager.GetString("RecoveryCodeVerifiedEnterPassword", resourceCulture);
            }
        }
        
        internal static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }
        
        internal static string SetNewPinOnAuthenticator {
            get {
                return ResourceManager.GetString("SetNewPinOnAuthenticator", resourceCulture);
            }
        }
        
        internal static string SetPin {
            get {
                return ResourceManager.GetString("SetPin", resourceCulture);
            }
        }
        
        internal static string SettingPinTouchKey {
            get {
                return ResourceManager.GetString("SettingPinTouchKey", resourceCulture);
            }
        }
        
        internal static string SignIn {
            get {
                return ResourceManager.GetString("SignIn", resourceCulture);
            }
        }
        
        internal static string TouchFidoKey {
            get {
                return ResourceManager.GetString("TouchFidoKey", resourceCulture);
            }
        }
        
        internal static string TouchFidoKeyAgain {
            get {
                return ResourceManager.GetString("TouchFidoKeyAgain", resourceCulture);
            }
        }
        
        internal static string VerifyingPassword {
            get {
                return ResourceManager.GetString("VerifyingPassword", resourceCulture);
            }
        }

        internal static string UserName {
            get {
                return ResourceManager.GetString("UserName", resourceCulture);
            }
        }

        internal static string FidoAuthStatus {
            get {
                return ResourceManager.GetString("FidoAuthStatus", resourceCulture);
            }
        }

        internal static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }

        internal static string NewPassword {
            get {
                return ResourceManager.GetString("NewPassword", resourceCulture);
            }
        }

        internal static string ConfirmNewPassword {
            get {
                return ResourceManager.GetString("ConfirmNewPassword", resourceCulture);
            }
        }

        internal static string NewPin {
            get {
                return ResourceManager.GetString("NewPin", resourceCulture);
            }
        }

        internal static string ConfirmNewPin {
            get {
                return ResourceManager.GetString("ConfirmNewPin", resourceCulture);
            }
        }

        internal static string LogonFailed {
            get {
                return ResourceManager.GetString("LogonFailed", resourceCulture);
            }
        }

        internal static string WrongPassword {
            get {
                return ResourceManager.GetString("WrongPassword", resourceCulture);
            }
        }

        internal static string PasswordRestriction {
            get {
                return ResourceManager.GetString("PasswordRestriction", resourceCulture);
            }
        }

        internal static string AccountRestriction {
            get {
                return ResourceManager.GetString("AccountRestriction", resourceCulture);
            }
        }

        internal static string InvalidLogonHours {
            get {
                return ResourceManager.GetString("InvalidLogonHours", resourceCulture);
            }
        }

        internal static string InvalidWorkstation {
            get {
                return ResourceManager.GetString("InvalidWorkstation", resourceCulture);
            }
        }

        internal static string PasswordExpired {
            get {
                return ResourceManager.GetString("PasswordExpired", resourceCulture);
            }
        }

        internal static string AccountDisabled {
            get {
                return ResourceManager.GetString("AccountDisabled", resourceCulture);
            }
        }

        internal static string LogonTypeNotGranted {
            get {
                return ResourceManager.GetString("LogonTypeNotGranted", resourceCulture);
            }
        }

        internal static string AccountExpired {
            get {
                return ResourceManager.GetString("AccountExpired", resourceCulture);
            }
        }

        internal static string PasswordMustChange {
            get {
                return ResourceManager.GetString("PasswordMustChange", resourceCulture);
            }
        }

        internal static string AccountLockedOut {
            get {
                return ResourceManager.GetString("AccountLockedOut", resourceCulture);
            }
        }

        internal static string ServiceConnectionFailed {
            get {
                return ResourceManager.GetString("ServiceConnectionFailed", resourceCulture);
            }
        }

        internal static string ChallengeFetchFailed {
            get {
                return ResourceManager.GetString("ChallengeFetchFailed", resourceCulture);
            }
        }

        internal static string SecurityKeyOperationFailed {
            get {
                return ResourceManager.GetString("SecurityKeyOperationFailed", resourceCulture);
            }
        }

        internal static string SecurityKeyCommunicationFailed {
            get {
                return ResourceManager.GetString("SecurityKeyCommunicationFailed", resourceCulture);
            }
        }

        internal static string WrongPin {
            get {
                return ResourceManager.GetString("WrongPin", resourceCulture);
            }
        }

        internal static string PinBlockedResetKey {
            get {
                return ResourceManager.GetString("PinBlockedResetKey", resourceCulture);
            }
        }

        internal static string PinAuthBlockedReinsert {
            get {
                return ResourceManager.GetString("PinAuthBlockedReinsert", resourceCulture);
            }
        }

        internal static string PinNotSetUseTool {
            get {
                return ResourceManager.GetString("PinNotSetUseTool", resourceCulture);
            }
        }

        internal static string TimedOut {
            get {
                return ResourceManager.GetString("TimedOut", resourceCulture);
            }
        }

        internal static string KeyRemovedDuringAuth {
            get {
                return ResourceManager.GetString("KeyRemovedDuringAuth", resourceCulture);
            }
        }

        internal static string KeyNotRegistered {
            get {
                return ResourceManager.GetString("KeyNotRegistered", resourceCulture);
            }
        }

        internal static string KeyNotSupported {
            get {
                return ResourceManager.GetString("KeyNotSupported", resourceCulture);
            }
        }

        internal static string AssertionVerifyFailed {
            get {
                return ResourceManager.GetString("AssertionVerifyFailed", resourceCulture);
            }
        }

        internal static string FidoAuthFailedDetail {
            get {
                return ResourceManager.GetString("FidoAuthFailedDetail", resourceCulture);
            }
        }

        internal static string HwndUnavailableWebAuthn {
            get {
                return ResourceManager.GetString("HwndUnavailableWebAuthn", resourceCulture);
            }
        }

        internal static string WebAuthnFailed {
            get {
                return ResourceManager.GetString("WebAuthnFailed", resourceCulture);
            }
        }

        internal static string RecoveryLogonFailed {
            get {
                return ResourceManager.GetString("RecoveryLogonFailed", resourceCulture);
            }
        }

        internal static string RecoveryCodeNotIssued {
            get {
                return ResourceManager.GetString("RecoveryCodeNotIssued", resourceCulture);
            }
        }

        internal static string RecoveryCodeAlreadyUsed {
            get {
                return ResourceManager.GetString("RecoveryCodeAlreadyUsed", resourceCulture);
            }
        }

        internal static string RecoveryCodeNotMatched {
            get {
                return ResourceManager.GetString("RecoveryCodeNotMatched", resourceCulture);
            }
        }

        internal static string AssertionErrChallengeNotFound {
            get {
                return ResourceManager.GetString("AssertionErrChallengeNotFound", resourceCulture);
            }
        }

        internal static string AssertionErrChallengeMismatch {
            get {
                return ResourceManager.GetString("AssertionErrChallengeMismatch", resourceCulture);
            }
        }

        internal static string AssertionErrRpIdHashMismatch {
            get {
                return ResourceManager.GetString("AssertionErrRpIdHashMismatch", resourceCulture);
            }
        }

        internal static string AssertionErrUserPresenceMissing {
            get {
                return ResourceManager.GetString("AssertionErrUserPresenceMissing", resourceCulture);
            }
        }

        internal static string AssertionErrUserVerificationMissing {
            get {
                return ResourceManager.GetString("AssertionErrUserVerificationMissing", resourceCulture);
            }
        }

        internal static string AssertionErrCredentialNotFound {
            get {
                return ResourceManager.GetString("AssertionErrCredentialNotFound", resourceCulture);
            }
        }

        internal static string AssertionErrSignatureInvalid {
            get {
                return ResourceManager.GetString("AssertionErrSignatureInvalid", resourceCulture);
            }
        }

        internal static string AssertionErrUnexpected {
            get {
                return ResourceManager.GetString("AssertionErrUnexpected", resourceCulture);
            }
        }

        internal static string FidoRegistrationFailed {
            get {
                return ResourceManager.GetString("FidoRegistrationFailed", resourceCulture);
            }
        }

        internal static string RegistrationCommFailed {
            get {
                return ResourceManager.GetString("RegistrationCommFailed", resourceCulture);
            }
        }

        internal static string RegistrationCompleteFailed {
            get {
                return ResourceManager.GetString("RegistrationCompleteFailed", resourceCulture);
            }
        }

        internal static string PinSetFailed {
            get {
                return ResourceManager.GetString("PinSetFailed", resourceCulture);
            }
        }

        internal static string RegistrationStartFailed {
            get {
                return ResourceManager.GetString("RegistrationStartFailed", resourceCulture);
            }
        }

        internal static string SelectFidoKeyToTouch {
            get {
                return ResourceManager.GetString("SelectFidoKeyToTouch", resourceCulture);
            }
        }

        internal static string OperateKeyOnClient {
            get {
                return ResourceManager.GetString("OperateKeyOnClient", resourceCulture);
            }
        }

        internal static string SettingNewPin {
            get {
                return ResourceManager.GetString("SettingNewPin", resourceCulture);
            }
        }

        internal static string MasterKey {
            get {
                return ResourceManager.GetString("MasterKey", resourceCulture);
            }
        }

        internal static string FidoAuthFailed {
            get {
                return ResourceManager.GetString("FidoAuthFailed", resourceCulture);
            }
        }

        internal static string AuthFailed {
            get {
                return ResourceManager.GetString("AuthFailed", resourceCulture);
            }
        }
    }
}
