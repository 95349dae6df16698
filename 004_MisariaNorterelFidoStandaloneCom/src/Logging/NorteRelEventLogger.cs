/*
 * Formats audit messages for authentication, logon, session, license, configuration,
 * support-bundle, recovery-code, master-key and credential-management events, and writes them to
 * the Windows event log under one fixed source name. Each public Write method builds a multi-line
 * text, picks a severity and an event id, and passes all three to WriteEntry. Most of these ids
 * are NorteRelEventIds constants; the two authentication-failure methods take their id from the
 * caller. Shared formatting is done by BuildMessage, BuildMasterKeyMessage, FormatAuthenticator
 * and BuildStatusLines. WriteEntry is the only place that touches EventLog: it serializes writes
 * with a shared lock and sends any write failure to a log4net logger instead of throwing. In most
 * methods, an optional field that is null or empty leaves out its line, and a negative session id
 * leaves out the Session ID line.
 */
using System;
using System.Diagnostics;
using System.Text;
using log4net;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Store;

namespace Misaria.Norterel.FidoStandalone.Common.Logging
{
    /// <summary>
    /// イベントログ記録ヘルパ.
    /// イベントログに書き込めない場合は log4net にフォールバックする.
    /// </summary>
    public static class NorteRelEventLogger
    {
        /// <summary>
        /// Every entry goes through WriteEntry under this one source name, so all events from this
        /// class share it and differ only by event id and severity.
        /// </summary>
        public const string SourceName = "NorteRelFidoLogonStandalone";
        public const string LogName = "Application";

        /// <summary>
        /// WriteFidoAuthFailure の eventId（NorteRelEventIds の FIDO 認証失敗 ID）。
        /// </summary>
        public static class Fido2EventCode
        {
            /// <summary>
            /// Each alias equals a NorteRelEventIds value. SeverityOfFidoFailure therefore maps
            /// ErrorCanceled to Information, ResultAbnormalReturn and OtherError to Error, and the
            /// other three to Warning.
            /// </summary>
            public const int ErrorPin = NorteRelEventIds.FidoAuthFailWrongPin;
            public const int ErrorCanceled = NorteRelEventIds.FidoAuthFailCanceled;
            public const int ResultTimeout = NorteRelEventIds.FidoAuthFailTimeout;
            public const int ErrorUnregistered = NorteRelEventIds.FidoAuthFailNotRegistered;
            public const int ResultAbnormalReturn = NorteRelEventIds.FidoAuthFailServiceUnavailable;
            public const int OtherError = NorteRelEventIds.FidoAuthFailOther;
        }

        /// <summary>
        /// Receives only write failures from WriteEntry, with the event id and the exception; the
        /// event text itself is not passed to it.
        /// </summary>
        private static readonly ILog _fallbackLogger =
            LogManager.GetLogger(typeof(NorteRelEventLogger));

        /// <summary>
        /// Process-wide lock shared by every WriteEntry call, so concurrent callers write entries
        /// one at a time.
        /// </summary>
        private static readonly object _writeLock = new object();

        /// <summary>
        /// The NTSTATUS value for a failed logon with an unknown user name or a bad password.
        /// BuildStatusLines compares against it to swap in the caller's more specific hint.
        /// </summary>
        private const uint STATUS_LOGON_FAILURE = 0xC000006Du;

        // ----- Auth -----

        public static void WriteFidoAuthSuccess(
            string userName, int sessionId,
            string authenticatorName, string deviceKey, string fromClient = null,
            string sid = null)
        {
            // No extra lines are passed, so the message holds only the headline and the user, SID,
            // session, client and authenticator lines that BuildMessage includes.
            string msg = BuildMessage(
                "FIDO authentication succeeded.",
                userName, sessionId, fromClient,
                authenticatorName, deviceKey, null, sid);
            WriteEntry(NorteRelEventIds.FidoAuthSuccess, EventLogEntryType.Information, msg);
        }

        /// <summary>
        /// The caller's eventId, normally one of the Fido2EventCode values, is both written as the
        /// entry id and used to derive the severity. Any id that the switch in
        /// SeverityOfFidoFailure does not list is logged as Warning.
        /// </summary>
        public static void WriteFidoAuthFailure(
            int eventId, string reasonLabel,
            string userName, int sessionId,
            string authenticatorName, string deviceKey,
            string[] extraLines = null, string fromClient = null,
            string sid = null)
        {
            EventLogEntryType type = SeverityOfFidoFailure(eventId);
            // With reasonLabel "timeout" the headline reads "FIDO authentication failed
            // (timeout)."; a null or empty label keeps the plain headline.
            string head = string.IsNullOrEmpty(reasonLabel)
                ? "FIDO authentication failed."
                : "FIDO authentication failed (" + reasonLabel + ").";
            // extraLines are appended after the authenticator line, and null or empty entries in
            // them are skipped.
            string msg = BuildMessage(
                head,
                userName, sessionId, fromClient,
                authenticatorName, deviceKey, extraLines, sid);
            WriteEntry(eventId, type, msg);
        }

        /// <summary>
        /// ログオン結果 (NTSTATUS / NTSUBSTATUS) を記録する.
        /// </summary>
        public static void WriteLogonResult(
            uint ntStatus, uint ntSubstatus,
            string userName, int sessionId,
            string authenticatorName, string deviceKey, string fromClient = null,
            string sid = null)
        {
            // Only an NTSTATUS of exactly 0 counts as success. Any other value takes the failure
            // id and Warning severity, whatever its severity class.
            bool success = ntStatus == 0;
            string head = success
                ? "Logon succeeded."
                : "Logon failed.";
            // For ntStatus 0xC000006D with substatus 0, the Detail line shows this FIDO-specific
            // hint. A non-zero substatus replaces the hint with the substatus message.
            string[] extras = BuildStatusLines(
                ntStatus, ntSubstatus, success,
                "FIDO authentication succeeded, but Windows password authentication failed " +
                "(the password may be incorrect).");
            string msg = BuildMessage(
                head,
                userName, sessionId, fromClient,
                authenticatorName, deviceKey, extras, sid);
            int id = success ? NorteRelEventIds.LogonSuccess : NorteRelEventIds.LogonFailure;
            EventLogEntryType type = success ? EventLogEntryType.Information : EventLogEntryType.Warning;
            WriteEntry(id, type, msg);
        }

        // ----- Credential provider: FIDO registration -----

        public static void WriteCpFidoRegistrationSuccess(
            string userName, int sessionId,
            string authenticatorName, string deviceKey, string fromClient = null,
            string sid = null)
        {
            // Uses the same BuildMessage layout as WriteFidoAuthSuccess; only the headline and the
            // event id differ.
            string msg = BuildMessage(
                "Registered a FIDO authenticator via the credential provider.",
                userName, sessionId, fromClient,
                authenticatorName, deviceKey, null, sid);
            WriteEntry(NorteRelEventIds.CpFidoRegistrationSuccess,
                       EventLogEntryType.Information, msg);
        }

        public static void WriteCpFidoRegistrationFailure(
            string userName, int sessionId, string reason, string fromClient = null,
            string sid = null)
        {
            // A null or empty reason yields no Reason line rather than an empty label.
            string[] extras = string.IsNullOrEmpty(reason) ? null : new[] { "Reason: " + reason };
            // The authenticator name and device key are passed as null, so FormatAuthenticator
            // returns null and no authenticator line appears.
            string msg = BuildMessage(
                "Failed to register a FIDO authenticator via the credential provider.",
                userName, sessionId, fromClient,
                null, null, extras, sid);
            WriteEntry(NorteRelEventIds.CpFidoRegistrationFailure,
                       EventLogEntryType.Warning, msg);
        }

        /// <summary>
        /// Password-only counterpart of WriteLogonResult. It uses the same success test, status
        /// lines and severity choice, but has no authenticator lines and writes its own event ids.
        /// </summary>
        public static void WritePasswordLogonResult(
            uint ntStatus, uint ntSubstatus,
            string userName, int sessionId,
            string fromClient = null,
            string sid = null)
        {
            bool success = ntStatus == 0;
            string head = success
                ? "Password logon succeeded."
                : "Password logon failed.";
            // Unlike the hint in WriteLogonResult, this one mentions only the Windows password
            // step.
            string[] extras = BuildStatusLines(
                ntStatus, ntSubstatus, success,
                collapsedLogonFailureHint: "Windows password authentication failed " +
                                           "(the password may be incorrect).");
            string msg = BuildMessage(
                head,
                userName, sessionId, fromClient,
                null, null, extras, sid);
            int id = success ? NorteRelEventIds.PasswordLogonSuccess
                             : NorteRelEventIds.PasswordLogonFailure;
            EventLogEntryType type = success ? EventLogEntryType.Information
                                             : EventLogEntryType.Warning;
            WriteEntry(id, type, msg);
        }

        /// <summary>
        /// 手動入力されたアカウント名が見つからなかった事象.
        /// </summary>
        public static void WriteManualEntryAccountNotFound(
            string enteredName, int sessionId, string fromClient = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("The manually entered account was not found.");
            // Null or empty input is shown as "(empty)", so this line is never left blank.
            sb.AppendLine("Entered account: "
                + (string.IsNullOrEmpty(enteredName) ? "(empty)" : enteredName));
            // A negative session id, such as -1, leaves out the Session ID line.
            if (sessionId >= 0) sb.AppendLine($"Session ID: {sessionId}");
            // Append is used instead of AppendLine, so the Client line, when present, ends the
            // text without a break. TrimEnd below removes the break left by the earlier lines when
            // no client is given.
            if (!string.IsNullOrEmpty(fromClient)) sb.Append("Client: " + fromClient);
            WriteEntry(NorteRelEventIds.ManualEntryAccountNotFound,
                       EventLogEntryType.Warning,
                       sb.ToString().TrimEnd());
        }

        /// <summary>
        /// 手動入力されたアカウントが存在するが, FIDO 未登録だった事象.
        /// </summary>
        public static void WriteManualEntryCredentialNotRegistered(
            string accountName, string disposition, int sessionId,
            string fromClient = null, string sid = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("The manually entered account has no FIDO authenticator registered.");
            // The Target account line shows what FormatListDisplayName returns for the sid and
            // name, and is dropped when that result is empty. A non-empty SID still gets its own
            // line either way.
            string displayAccount = AzureAdIdentityHelper.FormatListDisplayName(sid, accountName);
            if (!string.IsNullOrEmpty(displayAccount))
                sb.AppendLine("Target account: " + displayAccount);
            if (!string.IsNullOrEmpty(sid))
                sb.AppendLine("SID: " + sid);
            // disposition is printed exactly as given, as the next-step text.
            if (!string.IsNullOrEmpty(disposition))
                sb.AppendLine("Next step: " + disposition);
            if (sessionId >= 0) sb.AppendLine($"Session ID: {sessionId}");
            if (!string.IsNullOrEmpty(fromClient)) sb.Append("Client: " + fromClient);
            // Logged as Information, unlike the Warning used for an account that was not found.
            WriteEntry(NorteRelEventIds.ManualEntryCredentialNotRegistered,
                       EventLogEntryType.Information,
                       sb.ToString().TrimEnd());
        }

        /// <summary>
        /// NTSTATUS / NTSUBSTATUS から表示行群を作る.
        /// success の場合は status のみ.
        /// success=false で substatus が 0 の場合, STATUS_LOGON_FAILURE なら
        /// collapsedLogonFailureHint でより具体的な案内を出せる.
        /// </summary>
        private static string[] BuildStatusLines(
            uint ntStatus, uint ntSubstatus, bool success,
            string collapsedLogonFailureHint = null)
        {
            // Resolve supplies the Symbol and Message used below. The hex value is printed next to
            // the symbol with 8 upper-case digits, so 0 appears as 0x00000000.
            var status = NtStatusMessages.Resolve(ntStatus);
            string statusLine = string.Format(
                "NTSTATUS: {0} (0x{1:X8})", status.Symbol, ntStatus);

            // A success gets no Detail line, so success events carry only the NTSTATUS line.
            if (success)
            {
                return new[] { statusLine };
            }

            // Substatus 0 returns two lines. For example, 0xC000006D with a non-empty hint gives
            // the NTSTATUS line and "Detail: " plus the hint; any other status, or no hint, gives
            // "Detail: " plus the resolved status message.
            if (ntSubstatus == 0)
            {
                string detail = (ntStatus == STATUS_LOGON_FAILURE
                                 && !string.IsNullOrEmpty(collapsedLogonFailureHint))
                                ? collapsedLogonFailureHint
                                : status.Message;
                return new[] { statusLine, "Detail: " + detail };
            }

            // With a non-zero substatus, the hint is never used. Three lines are returned, and the
            // Detail line explains the substatus, not the main status.
            var sub = NtStatusMessages.Resolve(ntSubstatus);
            string subLine = string.Format(
                "Substatus: {0} (0x{1:X8})", sub.Symbol, ntSubstatus);
            string subDetail = "Detail: " + sub.Message;
            return new[] { statusLine, subLine, subDetail };
        }

        /// <summary>
        /// The four session methods differ only in event id and headline, and all go through
        /// WriteSessionSimple at Information level.
        /// </summary>
        public static void WriteSessionLogon(string userName, int sessionId, string sid = null)
        {
            WriteSessionSimple(NorteRelEventIds.SessionLogon, "Session started.", userName, sessionId, sid);
        }

        public static void WriteSessionLogoff(string userName, int sessionId, string sid = null)
        {
            WriteSessionSimple(NorteRelEventIds.SessionLogoff, "Logged off.", userName, sessionId, sid);
        }

        public static void WriteSessionLock(string userName, int sessionId, string sid = null)
        {
            WriteSessionSimple(NorteRelEventIds.SessionLock, "The workstation was locked.", userName, sessionId, sid);
        }

        public static void WriteSessionUnlock(string userName, int sessionId, string sid = null)
        {
            WriteSessionSimple(NorteRelEventIds.SessionUnlock, "The workstation was unlocked.", userName, sessionId, sid);
        }

        private static void WriteSessionSimple(int eventId, string headline,
                                               string userName, int sessionId,
                                               string sid = null)
        {
            // Client, authenticator and extra lines are passed as null, so the message holds only
            // the headline and whichever of the user, SID and session lines apply.
            string msg = BuildMessage(headline, userName, sessionId, null, null, null, null, sid);
            WriteEntry(eventId, EventLogEntryType.Information, msg);
        }

        public static void WriteAutoLockByDeviceRemoval(
            string userName, int sessionId,
            string authenticatorName, string deviceKey,
            string sid = null)
        {
            // The client is fixed to "local", so every such entry carries a "Client: local" line.
            string msg = BuildMessage(
                "Locked the screen because the monitored authenticator was removed.",
                userName, sessionId, "local",
                authenticatorName, deviceKey, null, sid);
            // Written as Warning, whereas the ordinary session events are Information.
            WriteEntry(NorteRelEventIds.AutoLockByDeviceRemoval,
                       EventLogEntryType.Warning, msg);
        }

        // ----- Service lifecycle -----

        public static void WriteServiceStarted(bool isSecureModeEnabled,
                                               string licenseStateText = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("The NorteRel FIDO Logon Standalone service has started.");
            // Append, not AppendLine, leaves no trailing break. The License line adds its own
            // leading CRLF, which is why this message needs no TrimEnd.
            sb.Append("Secure mode: " + (isSecureModeEnabled ? "Enabled" : "Disabled"));
            if (!string.IsNullOrEmpty(licenseStateText))
                sb.Append("\r\nLicense: " + licenseStateText);
            WriteEntry(NorteRelEventIds.ServiceStarted, EventLogEntryType.Information, sb.ToString());
        }

        public static void WriteLicenseFileUpdated(
            string licenseId, string licenseTypeText, string customerName,
            string expiresAt, int machineCodeCount, bool isTemporary)
        {
            var sb = new StringBuilder();
            sb.AppendLine("The license file was updated.");
            // The detail lines come from AppendLicenseLines, whose lines each end with a break.
            // TrimEnd below removes the last of these breaks.
            AppendLicenseLines(sb, licenseId, licenseTypeText, customerName,
                               expiresAt, machineCodeCount, isTemporary);
            WriteEntry(NorteRelEventIds.LicenseFileUpdated,
                       EventLogEntryType.Information, sb.ToString().TrimEnd());
        }

        public static void WriteLicenseFileInvalidRestored(string reason, string restoredLicenseId)
        {
            var sb = new StringBuilder();
            sb.AppendLine("An invalid license file was detected and the last known good license was restored.");
            // Each detail line appears only when its value is non-empty; with both empty, the
            // entry holds just the headline.
            if (!string.IsNullOrEmpty(reason)) sb.AppendLine("Reason: " + reason);
            if (!string.IsNullOrEmpty(restoredLicenseId))
                sb.AppendLine("Restored license ID: " + restoredLicenseId);
            WriteEntry(NorteRelEventIds.LicenseFileInvalidRestored,
                       EventLogEntryType.Warning, sb.ToString().TrimEnd());
        }

        public static void WriteLicenseFileInvalidNotRestored(string reason)
        {
            var sb = new StringBuilder();
            sb.AppendLine("An invalid license file was detected, but no valid backup was available to restore.");
            // The only difference from the restored case is the headline, the missing license ID
            // line and the event id.
            if (!string.IsNullOrEmpty(reason)) sb.AppendLine("Reason: " + reason);
            WriteEntry(NorteRelEventIds.LicenseFileInvalidNotRestored,
                       EventLogEntryType.Warning, sb.ToString().TrimEnd());
        }

        public static void WriteServiceStopped()
        {
            // Fixed text with no variable fields.
            WriteEntry(NorteRelEventIds.ServiceStopped, EventLogEntryType.Information,
                       "The NorteRel FIDO Logon Standalone service has stopped.");
        }

        // ----- Configuration export / import -----

        public static void WriteConfigExportSucceeded(
            string operatorName, string filePath,
            int userCount, int adminDeviceCount, int masterDeviceCount = 0)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Settings were exported.");
            if (!string.IsNullOrEmpty(operatorName)) sb.AppendLine("Operator: " + operatorName);
            if (!string.IsNullOrEmpty(filePath)) sb.AppendLine("Saved to: " + filePath);
            // The three count lines are always printed, even when they are zero, unlike the
            // optional operator and path lines.
            sb.AppendLine($"User credentials: {userCount}");
            sb.AppendLine($"Admin authenticators: {adminDeviceCount}");
            // masterDeviceCount defaults to 0, so callers that omit it still get a "Master keys:
            // 0" line.
            sb.AppendLine($"Master keys: {masterDeviceCount}");
            WriteEntry(NorteRelEventIds.ConfigExportSucceeded,
                       EventLogEntryType.Information, sb.ToString().TrimEnd());
        }

        public static void WriteConfigExportFailed(
            string operatorName, string filePath, string reason)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Failed to export settings.");
            if (!string.IsNullOrEmpty(operatorName)) sb.AppendLine("Operator: " + operatorName);
            // The failure entry labels the path "Saved to:" just like the success entry. Each of
            // operator, path and reason is optional.
            if (!string.IsNullOrEmpty(filePath)) sb.AppendLine("Saved to: " + filePath);
            if (!string.IsNullOrEmpty(reason)) sb.AppendLine("Reason: " + reason);
            WriteEntry(NorteRelEventIds.ConfigExportFailed,
                       EventLogEntryType.Warning, sb.ToString().TrimEnd());
        }

        public static void WriteConfigImportSucceeded(
            string operatorName, string filePath,
            int importedUserCount, int skippedUserCount, int adminDeviceCount, int masterDeviceCount = 0)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Settings were imported.");
            if (!string.IsNullOrEmpty(operatorName)) sb.AppendLine("Operator: " + operatorName);
            if (!string.IsNullOrEmpty(filePath)) sb.AppendLine("Loaded from: " + filePath);
            // Imported and skipped users are reported on separate lines, and both appear even when
            // they are zero.
            sb.AppendLine($"Imported users: {importedUserCount}");
            sb.AppendLine($"Skipped users: {skippedUserCount}");
            sb.AppendLine($"Admin authenticators: {adminDeviceCount}");
            sb.AppendLine($"Master keys: {masterDeviceCount}");
            WriteEntry(NorteRelEventIds.ConfigImportSucceeded,
                       EventLogEntryType.Information, sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Mirrors WriteConfigImportSucceeded's optional operator and path lines, adds an optional
        /// reason and is written as Warning.
        /// </summary>
        public static void WriteConfigImportFailed(
            string operatorName, string filePath, string reason)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Failed to import settings.");
            if (!string.IsNullOrEmpty(operatorName)) sb.AppendLine("Operator: " + operatorName);
            if (!string.IsNullOrEmpty(filePath)) sb.AppendLine("Loaded from: " + filePath);
            if (!string.IsNullOrEmpty(reason)) sb.AppendLine("Reason: " + reason);
            WriteEntry(NorteRelEventIds.ConfigImportFailed,
                       EventLogEntryType.Warning, sb.ToString().TrimEnd());
        }

        public static void WriteLicenseImportSucceeded(
            string operatorName,
            string licenseId, string licenseTypeText, string customerName,
            int licenseCount, string expiresAt, int machineCodeCount, bool isTemporary)
        {
            var sb = new StringBuilder();
            sb.AppendLine("A license file was imported.");
            if (!string.IsNullOrEmpty(licenseId)) sb.AppendLine("License ID: " + licenseId);
            if (!string.IsNullOrEmpty(licenseTypeText)) sb.AppendLine("License type: " + licenseTypeText);
            if (!string.IsNullOrEmpty(customerName)) sb.AppendLine("Customer: " + customerName);
            // License count has no emptiness check and always appears. The other detail lines
            // follow the same rules as in AppendLicenseLines.
            sb.AppendLine($"License count: {licenseCount}");
            if (!string.IsNullOrEmpty(expiresAt)) sb.AppendLine("Expires at: " + expiresAt);
            // A temporary license omits the Machine codes line entirely; for example, isTemporary
            // true with machineCodeCount 5 prints no count.
            if (!isTemporary) sb.AppendLine($"Machine codes: {machineCodeCount}");
            // Here the operator line comes last, after the license details, while the config
            // events put the operator first.
            if (!string.IsNullOrEmpty(operatorName)) sb.AppendLine("Imported by: " + operatorName);
            WriteEntry(NorteRelEventIds.LicenseImportSucceeded,
                       EventLogEntryType.Information, sb.ToString().TrimEnd());
        }

        public static void WriteLicenseImportFailed(string operatorName, string reason)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Failed to import a license file.");
            if (!string.IsNullOrEmpty(reason)) sb.AppendLine("Reason: " + reason);
            // Reason comes before the operator here, the reverse of the order in the config
            // failure entries.
            if (!string.IsNullOrEmpty(operatorName)) sb.AppendLine("Imported by: " + operatorName);
            WriteEntry(NorteRelEventIds.LicenseImportFailed,
                       EventLogEntryType.Warning, sb.ToString().TrimEnd());
        }

        private static void AppendLicenseLines(
            StringBuilder sb, string licenseId, string licenseTypeText, string customerName,
            string expiresAt, int machineCodeCount, bool isTemporary)
        {
            // Appends each non-empty field on its own line, in a fixed order. Every line ends with
            // a break, so callers trim the text before writing it.
            if (!string.IsNullOrEmpty(licenseId)) sb.AppendLine("License ID: " + licenseId);
            if (!string.IsNullOrEmpty(licenseTypeText)) sb.AppendLine("License type: " + licenseTypeText);
            if (!string.IsNullOrEmpty(customerName)) sb.AppendLine("Customer: " + customerName);
            if (!string.IsNullOrEmpty(expiresAt)) sb.AppendLine("Expires at: " + expiresAt);
            // As in WriteLicenseImportSucceeded, a temporary license gets no machine code count.
            if (!isTemporary) sb.AppendLine($"Machine codes: {machineCodeCount}");
        }

        // ----- Support bundle export -----

        public static void WriteSupportBundleSucceeded(
            string operatorName, string filePath,
            int fileCount, long archiveBytes, int errorCount)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Support information was collected.");
            if (!string.IsNullOrEmpty(operatorName)) sb.AppendLine("Operator: " + operatorName);
            if (!string.IsNullOrEmpty(filePath)) sb.AppendLine("Saved to: " + filePath);
            sb.AppendLine($"Files: {fileCount}");
            // archiveBytes is printed as a raw byte count, for example "Compressed size: 1048576
            // bytes", without unit conversion.
            sb.AppendLine($"Compressed size: {archiveBytes} bytes");
            // errorCount is reported inside this success entry at Information level, whatever its
            // value.
            sb.AppendLine($"Errors during collection: {errorCount}");
            WriteEntry(NorteRelEventIds.SupportBundleSucceeded,
                       EventLogEntryType.Information, sb.ToString().TrimEnd());
        }

        public static void WriteSupportBundleFailed(
            string operatorName, string filePath, string reason)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Failed to collect support information.");
            if (!string.IsNullOrEmpty(operatorName)) sb.AppendLine("Operator: " + operatorName);
            if (!string.IsNullOrEmpty(filePath)) sb.AppendLine("Saved to: " + filePath);
            // Operator, path and reason are each optional, the same pattern as the config failure
            // entries.
            if (!string.IsNullOrEmpty(reason)) sb.AppendLine("Reason: " + reason);
            WriteEntry(NorteRelEventIds.SupportBundleFailed,
                       EventLogEntryType.Warning, sb.ToString().TrimEnd());
        }

        // ----- Recovery code events -----

        /// <summary>
        /// リカバリーコードでのログオン成功を Warning として記録する.
        /// </summary>
        public static void WriteRecoveryCodeLogonSuccess(
            string userName, int sessionId, string codeId, int remaining, int total,
            string fromClient, string sid = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Logged on with a recovery code.");
            // The User line shows what FormatListDisplayName returns for sid and userName, and is
            // dropped when that result is empty.
            string displayUser = AzureAdIdentityHelper.FormatListDisplayName(sid, userName);
            if (!string.IsNullOrEmpty(displayUser)) sb.AppendLine("User: " + displayUser);
            if (!string.IsNullOrEmpty(sid)) sb.AppendLine("SID: " + sid);
            if (sessionId >= 0) sb.AppendLine($"Session ID: {sessionId}");
            // codeId has no emptiness check, so the Code ID line is always present.
            sb.AppendLine("Code ID: " + codeId);
            // For example, remaining 7 and total 10 prints "Remaining: 7/10".
            sb.AppendLine($"Remaining: {remaining}/{total}");
            // A null client is shown as "local", whereas BuildMessage drops the Client line for a
            // null client.
            sb.AppendLine("Client: " + (fromClient ?? "local"));
            // The status line is fixed text because this entry records only a successful logon. It
            // is appended without a break and ends the message.
            sb.Append("NTSTATUS: STATUS_SUCCESS (0x00000000)");
            // Written at Warning even though it records a success.
            WriteEntry(NorteRelEventIds.RecoveryCodeLogonSuccess,
                       EventLogEntryType.Warning, sb.ToString());
        }

        public static void WriteRecoveryCodeLogonFailure(
            string userName, int sessionId, string reason,
            string sid = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Recovery code logon failed.");
            string displayUser = AzureAdIdentityHelper.FormatListDisplayName(sid, userName);
            if (!string.IsNullOrEmpty(displayUser)) sb.AppendLine("User: " + displayUser);
            if (!string.IsNullOrEmpty(sid)) sb.AppendLine("SID: " + sid);
            if (sessionId >= 0) sb.AppendLine($"Session ID: {sessionId}");
            // Reason is the last line and is appended without a trailing break.
            if (!string.IsNullOrEmpty(reason)) sb.Append("Reason: " + reason);
            WriteEntry(NorteRelEventIds.RecoveryCodeLogonFailure,
                       EventLogEntryType.Warning, sb.ToString());
        }

        public static void WriteRecoveryCodeIssued(
            string targetUser, int count, string issuerName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Recovery codes were issued.");
            // targetUser and issuerName are printed as given, with no placeholder for null.
            sb.AppendLine("Target user: " + targetUser);
            sb.AppendLine($"Issued count: {count}");
            sb.Append("Issued by: " + issuerName);
            WriteEntry(NorteRelEventIds.RecoveryCodeIssued,
                       EventLogEntryType.Information, sb.ToString());
        }

        public static void WriteRecoveryCodeReissued(
            string targetUser, int oldRemaining, int oldTotal, int newCount, string issuerName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Recovery codes were reissued (all existing codes invalidated).");
            sb.AppendLine("Target user: " + targetUser);
            // For example, oldRemaining 3 and oldTotal 10 prints "Previous codes remaining: 3/10".
            sb.AppendLine($"Previous codes remaining: {oldRemaining}/{oldTotal}");
            sb.AppendLine($"Newly issued count: {newCount}");
            sb.Append("Issued by: " + issuerName);
            // Written as Warning, while a first issue is Information.
            WriteEntry(NorteRelEventIds.RecoveryCodeReissued,
                       EventLogEntryType.Warning, sb.ToString());
        }

        public static void WriteRecoveryCodeRevoked(
            string targetUser, int remainingAtRevoke, int totalAtRevoke, string operatorName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("All recovery codes were revoked.");
            sb.AppendLine("Target user: " + targetUser);
            // Records how many codes were still unused when revocation happened, for example
            // "Remaining at revocation: 2/10".
            sb.AppendLine($"Remaining at revocation: {remainingAtRevoke}/{totalAtRevoke}");
            sb.Append("Performed by: " + operatorName);
            WriteEntry(NorteRelEventIds.RecoveryCodeRevoked,
                       EventLogEntryType.Warning, sb.ToString());
        }

        // ----- Master key events -----

        public static void WriteMasterKeyRegistered(
            string deviceName, string operatorName, int totalAfter)
        {
            var sb = new StringBuilder();
            sb.AppendLine("A master key was registered.");
            // A null name shows as "(no name)" and a null operator as "(unknown)"; empty strings
            // are printed as they are, because ?? replaces only null.
            sb.AppendLine("Master key name: " + (deviceName ?? "(no name)"));
            sb.AppendLine("Registered by: " + (operatorName ?? "(unknown)"));
            // For example, totalAfter 2 prints "Total after registration: 2/3".
            sb.Append($"Total after registration: {totalAfter}/{MasterCredentialStore.MaxDeviceCount}");
            WriteEntry(NorteRelEventIds.MasterKeyRegistered,
                       EventLogEntryType.Information, sb.ToString());
        }

        public static void WriteMasterKeyRemoved(
            string deviceName, string operatorName, int totalAfter)
        {
            var sb = new StringBuilder();
            sb.AppendLine("A master key was removed.");
            sb.AppendLine("Master key name: " + (deviceName ?? "(no name)"));
            sb.AppendLine("Removed by: " + (operatorName ?? "(unknown)"));
            // The denominator is MasterCredentialStore.MaxDeviceCount, the same one used in the
            // registration entry.
            sb.Append($"Total after removal: {totalAfter}/{MasterCredentialStore.MaxDeviceCount}");
            // Removal is Warning, while registration and renaming are Information.
            WriteEntry(NorteRelEventIds.MasterKeyRemoved,
                       EventLogEntryType.Warning, sb.ToString());
        }

        public static void WriteMasterKeyRenamed(
            string oldName, string newName, string operatorName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("A master key was renamed.");
            sb.AppendLine("Before: " + (oldName ?? "(no name)"));
            sb.AppendLine("After: " + (newName ?? "(no name)"));
            // Same null placeholders as the registration and removal entries.
            sb.Append("Performed by: " + (operatorName ?? "(unknown)"));
            WriteEntry(NorteRelEventIds.MasterKeyRenamed,
                       EventLogEntryType.Information, sb.ToString());
        }

        // ----- FIDO authenticator events (credential management) -----

        public static void WriteCredentialRegistered(
            string targetUser, string authenticatorName, string operatorName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("A FIDO authenticator was registered.");
            sb.AppendLine("Target user: " + (targetUser ?? "(unknown)"));
            // A null name gets the same "(no authenticator name)" placeholder that
            // FormatAuthenticator uses.
            sb.AppendLine("Authenticator: " + (authenticatorName ?? "(no authenticator name)"));
            sb.Append("Registered by: " + (operatorName ?? "(unknown)"));
            WriteEntry(NorteRelEventIds.CredentialRegistered,
                       EventLogEntryType.Information, sb.ToString());
        }

        public static void WriteCredentialRemoved(
            string targetUser, string authenticatorName, string operatorName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("A FIDO authenticator was removed.");
            sb.AppendLine("Target user: " + (targetUser ?? "(unknown)"));
            sb.AppendLine("Authenticator: " + (authenticatorName ?? "(no authenticator name)"));
            sb.Append("Removed by: " + (operatorName ?? "(unknown)"));
            // Removal is Warning, while registration and renaming are Information.
            WriteEntry(NorteRelEventIds.CredentialRemoved,
                       EventLogEntryType.Warning, sb.ToString());
        }

        public static void WriteCredentialRenamed(
            string targetUser, string oldName, string newName, string operatorName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("A FIDO authenticator was renamed.");
            sb.AppendLine("Target user: " + (targetUser ?? "(unknown)"));
            sb.AppendLine("Before: " + (oldName ?? "(no name)"));
            sb.AppendLine("After: " + (newName ?? "(no name)"));
            // Only null is replaced by "(unknown)"; an empty operator name prints an empty label.
            sb.Append("Performed by: " + (operatorName ?? "(unknown)"));
            WriteEntry(NorteRelEventIds.CredentialRenamed,
                       EventLogEntryType.Information, sb.ToString());
        }

        // ----- Master key logon within target account's session -----

        public static void WriteMasterKeyAuthSuccess(
            string targetAccount, int sessionId,
            string masterDeviceName, string deviceKey,
            string fromClient = null, string sid = null)
        {
            // Uses BuildMasterKeyMessage, which labels the account as "Target account" and the
            // device as "Master key name" instead of using the user and authenticator lines.
            string msg = BuildMasterKeyMessage(
                "Master key FIDO authentication succeeded.",
                targetAccount, sessionId, fromClient,
                masterDeviceName, deviceKey, null, sid);
            // A master key success is written as Warning, not Information.
            WriteEntry(NorteRelEventIds.MasterKeyAuthSuccess,
                       EventLogEntryType.Warning, msg);
        }

        public static void WriteMasterKeyAuthFailure(
            int eventId, string reasonLabel,
            string targetAccount, int sessionId,
            string masterDeviceName, string deviceKey,
            string[] extraLines = null, string fromClient = null,
            string sid = null)
        {
            // Severity comes from SeverityOfMasterKeyFailure, whose Error cases differ from the
            // FIDO ones: user verification not present and other errors.
            EventLogEntryType type = SeverityOfMasterKeyFailure(eventId);
            string head = string.IsNullOrEmpty(reasonLabel)
                ? "Master key FIDO authentication failed."
                : "Master key FIDO authentication failed (" + reasonLabel + ").";
            // extraLines are appended after the master key and Device ID lines, with null or empty
            // entries skipped.
            string msg = BuildMasterKeyMessage(
                head, targetAccount, sessionId, fromClient,
                masterDeviceName, deviceKey, extraLines, sid);
            WriteEntry(eventId, type, msg);
        }

        public static void WriteMasterKeyLogonResult(
            uint ntStatus, uint ntSubstatus,
            string targetAccount, int sessionId,
            string masterDeviceName, string deviceKey,
            string fromClient = null, string sid = null)
        {
            bool success = ntStatus == 0;
            string head = success
                ? "Logged on via master key."
                : "Master key logon failed.";
            // The hint applies only to STATUS_LOGON_FAILURE with substatus 0, the same as in the
            // other logon result methods.
            string[] extras = BuildStatusLines(
                ntStatus, ntSubstatus, success,
                "Master key authentication succeeded, but Windows password authentication failed " +
                "(the password may be incorrect).");
            string msg = BuildMasterKeyMessage(
                head, targetAccount, sessionId, fromClient,
                masterDeviceName, deviceKey, extras, sid);
            int id = success ? NorteRelEventIds.MasterKeyLogonSuccess : NorteRelEventIds.MasterKeyLogonFailure;
            // Success and failure are both written at Warning, so only the event id tells them
            // apart.
            WriteEntry(id, EventLogEntryType.Warning, msg);
        }

        private static EventLogEntryType SeverityOfMasterKeyFailure(int eventId)
        {
            switch (eventId)
            {
                // A cancelled master key authentication is only Information.
                case NorteRelEventIds.MasterKeyAuthFailCanceled:
                    return EventLogEntryType.Information;
                // User verification not present and other errors are Error; every other id falls
                // to Warning.
                case NorteRelEventIds.MasterKeyAuthFailUvNotPresent:
                case NorteRelEventIds.MasterKeyAuthFailOther:
                    return EventLogEntryType.Error;
                default:
                    return EventLogEntryType.Warning;
            }
        }

        private static string BuildMasterKeyMessage(
            string headline, string targetAccount, int sessionId,
            string fromClient, string masterDeviceName, string deviceKey,
            string[] extraLines, string sid = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine(headline);
            // The Target account line shows what FormatListDisplayName returns for sid and
            // targetAccount, and is dropped when that result is empty. The SID line is independent
            // of it.
            string displayTarget = AzureAdIdentityHelper.FormatListDisplayName(sid, targetAccount);
            if (!string.IsNullOrEmpty(displayTarget))
                sb.AppendLine("Target account: " + displayTarget);
            if (!string.IsNullOrEmpty(sid))
                sb.AppendLine("SID: " + sid);
            if (sessionId >= 0)
                sb.AppendLine($"Session ID: {sessionId}");
            if (!string.IsNullOrEmpty(fromClient))
                sb.AppendLine("Client: " + fromClient);
            // Unlike FormatAuthenticator, a missing name gets no placeholder: the name line and
            // the Device ID line each appear only when their own value is non-empty.
            bool hasName = !string.IsNullOrEmpty(masterDeviceName);
            bool hasKey = !string.IsNullOrEmpty(deviceKey);
            if (hasName)    sb.AppendLine("Master key name: " + masterDeviceName);
            if (hasKey)     sb.AppendLine("Device ID: " + deviceKey);
            // A null extraLines array is allowed, and empty entries inside it are skipped.
            if (extraLines != null)
            {
                foreach (var line in extraLines)
                    if (!string.IsNullOrEmpty(line)) sb.AppendLine(line);
            }
            // TrimEnd removes the break after the final line.
            return sb.ToString().TrimEnd();
        }

        private static string BuildMessage(
            string headline, string userName, int sessionId,
            string fromClient,
            string authenticatorName, string deviceKey,
            string[] extraLines, string sid = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine(headline);
            // The User line shows what FormatListDisplayName returns for sid and userName, and is
            // dropped when that result is empty. The SID line is independent of it.
            string displayUser = AzureAdIdentityHelper.FormatListDisplayName(sid, userName);
            if (!string.IsNullOrEmpty(displayUser))
                sb.AppendLine("User: " + displayUser);
            if (!string.IsNullOrEmpty(sid))
                sb.AppendLine("SID: " + sid);
            // A negative session id leaves out the Session ID line.
            if (sessionId >= 0)
                sb.AppendLine($"Session ID: {sessionId}");
            if (!string.IsNullOrEmpty(fromClient))
                sb.AppendLine("Client: " + fromClient);
            // FormatAuthenticator returns null when both the name and the key are empty, and then
            // no authenticator line is added.
            string authenticatorLine = FormatAuthenticator(authenticatorName, deviceKey);
            if (authenticatorLine != null) sb.AppendLine(authenticatorLine);
            // Extra lines come last, after the authenticator line; null or empty entries are
            // skipped.
            if (extraLines != null)
            {
                foreach (var line in extraLines)
                    if (!string.IsNullOrEmpty(line)) sb.AppendLine(line);
            }
            // TrimEnd removes the break after the final line, so the event text does not end with
            // a blank line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// FIDO デバイスの名前とデバイス ID を書式化する.
        /// どちらも無い場合は null, 名前が無い場合は既定の表記を使う.
        /// </summary>
        private static string FormatAuthenticator(string name, string deviceKey)
        {
            bool hasName = !string.IsNullOrEmpty(name);
            bool hasKey = !string.IsNullOrEmpty(deviceKey);
            // With neither value there is nothing to show.
            if (!hasName && !hasKey) return null;
            var sb = new StringBuilder();
            // For example, a null name with key "abc" gives "Authenticator: (no authenticator
            // name)" and then "Device ID: abc".
            sb.Append("Authenticator: ").AppendLine(hasName ? name : "(no authenticator name)");
            if (hasKey) sb.Append("Device ID: ").AppendLine(deviceKey);
            // TrimEnd drops only the trailing break. The break between the two lines stays, and
            // BuildMessage's AppendLine adds the break after the result.
            return sb.ToString().TrimEnd();
        }

        private static EventLogEntryType SeverityOfFidoFailure(int eventId)
        {
            switch (eventId)
            {
                // A cancelled FIDO authentication is only Information.
                case NorteRelEventIds.FidoAuthFailCanceled:
                    return EventLogEntryType.Information;
                // Service unavailable and other failures are Error.
                case NorteRelEventIds.FidoAuthFailServiceUnavailable:
                case NorteRelEventIds.FidoAuthFailOther:
                    return EventLogEntryType.Error;
                // Wrong PIN, timeout, not registered and any id not listed above are Warning.
                default:
                    return EventLogEntryType.Warning;
            }
        }

        private static void WriteEntry(int eventId, EventLogEntryType type, string message)
        {
            try
            {
                // The lock covers only the EventLog call; the message is built before it is taken.
                lock (_writeLock)
                {
                    // Any exception thrown by this call is caught below, so a failed write never
                    // reaches the caller.
                    EventLog.WriteEntry(SourceName, message, type, eventId);
                }
            }
            catch (Exception ex)
            {
                // EventLog のエントリを記録できない時は log4net に逃がす
                _fallbackLogger.Warn($"Failed to write event log (EventId={eventId})", ex);
            }
        }

    }
}
