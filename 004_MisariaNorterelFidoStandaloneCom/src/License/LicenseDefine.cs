/*
 * Models the parsed license.slcx contents and the result of checking them. LicenseDefine carries
 * the signed fields and the machine code list with an OS type for each entry. It also has helpers
 * that turn ExpiresAt into an inclusive expiry moment and the type into a log label.
 * LicenseCheckResult is the immutable outcome built by the validator. IsOperational reduces its
 * status to whether authentication may proceed, and the two text methods render status and reason
 * for audit logs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Misaria.Norterel.FidoStandalone.Common.License
{
    /// <summary>
    /// マシンコード 1件 + 利用形態プロファイル
    /// </summary>
    public class MachineCodeEntry
    {
        /// <summary>マシンコード</summary>
        public string Code { get; set; }

        /// <summary>利用形態プロファイル（OS 種別）</summary>
        public string OsType { get; set; }
    }

    /// <summary>
    /// ライセンスファイル（license.slcx）の内容
    /// </summary>
    public class LicenseDefine
    {
        /// <summary>対応する FormatVersion（本製品は 3）</summary>
        public const int CurrentFormatVersion = 3;

        /// <summary>仮ライセンス種別値</summary>
        public const int TypeTemporary = 0;

        /// <summary>本ライセンス種別値</summary>
        public const int TypeFull = 1;

        /// <summary>FormatVersion 要素の値</summary>
        public int FormatVersion { get; set; }

        /// <summary>ライセンスID</summary>
        public string LicenseId { get; set; }

        /// <summary>ライセンス種別（0: 仮ライセンス / 1: ライセンス）</summary>
        public int LicenseType { get; set; }

        /// <summary>仮ライセンス（種別値 0）かどうか</summary>
        public bool IsTemporary => LicenseType == TypeTemporary;

        /// <summary>顧客名</summary>
        public string CustomerName { get; set; }

        /// <summary>許可ライセンス数（署名対象）</summary>
        public int LicenseCount { get; set; }

        /// <summary>有効期限（yyyy-MM-dd 形式）</summary>
        public string ExpiresAt { get; set; }

        /// <summary>マシンリスト（本ライセンスのみ。仮ライセンスは空）</summary>
        public List<MachineCodeEntry> MachineCodes { get; set; } = new List<MachineCodeEntry>();

        /// <summary>マシンコード形式バージョン（MachineCodes を記述した場合のみ=1。署名対象）</summary>
        public int MachineCodeVersion { get; set; }

        /// <summary>署名（Base64）</summary>
        public string Signature { get; set; }

        /// <summary>有効期限日（ExpiresAt の日付末尾までを含む日時）を返す</summary>
        public DateTime GetExpiryDate()
        {
            // ParseExact with the invariant culture accepts only the yyyy-MM-dd form and throws
            // FormatException otherwise; for day D the next line returns 23:59:59 on D, so the
            // whole expiry day stays valid.
            var date = DateTime
                .ParseExact(ExpiresAt, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                .Date;
            // 有効期限日の終日（23:59:59）まで有効
            return date.AddDays(1).AddSeconds(-1);
        }

        /// <summary>種別の表示名（監査ログ用）</summary>
        public string GetEventTypeText()
        {
            // Any LicenseType other than 0 reports Full here; ParseXml rejects values other than 0
            // and 1.
            return IsTemporary ? "Temporary" : "Full";
        }
    }

    /// <summary>
    /// ライセンス判定結果
    /// </summary>
    public class LicenseCheckResult
    {
        public LicenseStatus Status { get; }
        public LicenseDefine License { get; }
        /// <summary>
        /// Whole days from today to the expiry day: negative once expired, and left at 0 for
        /// results built without a license.
        /// </summary>
        public int DaysRemaining { get; }
        public LicenseInvalidReason InvalidReason { get; }
        /// <summary>この機器のマシンコードが取得できなかったため機器照合不可（障害扱い）</summary>
        public bool MachineCodeUnavailable { get; }
        /// <summary>この機器の OS 種別が判定できなかったため照合不可</summary>
        public bool OsTypeUnavailable { get; }

        /// <summary>
        /// Only status is required; the defaults suit early results such as NotConfigured or
        /// Invalid, which carry no license or day count.
        /// </summary>
        public LicenseCheckResult(
            LicenseStatus status,
            LicenseDefine license = null,
            int daysRemaining = 0,
            LicenseInvalidReason invalidReason = LicenseInvalidReason.None,
            bool machineCodeUnavailable = false,
            bool osTypeUnavailable = false)
        {
            Status = status;
            License = license;
            DaysRemaining = daysRemaining;
            InvalidReason = invalidReason;
            MachineCodeUnavailable = machineCodeUnavailable;
            OsTypeUnavailable = osTypeUnavailable;
        }

        /// <summary>認証を通常どおり行ってよい状態か</summary>
        public bool IsOperational
        {
            get
            {
                // Any other status, including Expired and the mismatch statuses, yields false.
                return Status == LicenseStatus.Valid ||
                       Status == LicenseStatus.ExpiringSoon ||
                       Status == LicenseStatus.TemporaryValid;
            }
        }

        /// <summary>無効理由の表示文字列（監査ログ用）。該当なしは null</summary>
        public string GetEventReasonText()
        {
            switch (Status)
            {
                case LicenseStatus.Invalid:
                    // Any invalid reason other than SignatureError, None included, is reported as
                    // a format problem.
                    return InvalidReason == LicenseInvalidReason.SignatureError
                        ? "signature verification failed"
                        : "invalid file format";
                case LicenseStatus.Expired:
                    return "the license has expired";
                case LicenseStatus.MachineMismatch:
                    return "machine code mismatch (this machine is not included in the license)";
                case LicenseStatus.OsTypeMismatch:
                    // OsTypeUnavailable tells an undeterminable OS apart from a real mismatch;
                    // MachineMismatch uses one text whether or not the machine code was available.
                    return OsTypeUnavailable
                        ? "OS edition could not be determined for this machine"
                        : "OS edition mismatch (this machine's OS edition differs from the licensed edition)";
                // Statuses without a case here, such as Valid or NotConfigured, have no reason
                // text.
                default:
                    return null;
            }
        }

        /// <summary>ライセンス状態の表示文字列（監査ログ用）</summary>
        public string GetEventStateText()
        {
            switch (Status)
            {
                case LicenseStatus.Valid:
                    // A null License or ExpiresAt concatenates as empty text inside the
                    // parentheses.
                    return "Full, valid (expires " + License?.ExpiresAt + ")";
                case LicenseStatus.ExpiringSoon:
                    return "Full, expiring soon (expires " + License?.ExpiresAt + ")";
                case LicenseStatus.TemporaryValid:
                    return "Temporary (expires " + License?.ExpiresAt + ")";
                case LicenseStatus.Expired:
                    return "Expired (" + License?.ExpiresAt + ")";
                case LicenseStatus.MachineMismatch:
                    return "Machine mismatch";
                case LicenseStatus.OsTypeMismatch:
                    return "OS edition mismatch";
                case LicenseStatus.Invalid:
                    return "Invalid";
                default:
                    // Any status without a case, NotConfigured included, falls back to this text.
                    return "Not configured";
            }
        }
    }
}
