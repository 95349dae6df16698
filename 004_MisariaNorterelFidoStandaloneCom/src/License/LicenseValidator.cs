/*
 * Builds a LicenseCheckResult for license.slcx in a fixed order. The order is existence, XML
 * parse, RSA signature check over a canonical string of the signed fields, then machine code and
 * OS type matching for full licenses only, and last expiry and a 30-day expiring-soon window. Each
 * stage returns at its first failure, so a full license that is both expired and issued for
 * another machine reports MachineMismatch. Any parse error becomes Invalid with FormatError, and
 * any signature failure becomes Invalid with SignatureError.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using log4net;
using Misaria.Norterel.FidoStandalone.Common.Define;

namespace Misaria.Norterel.FidoStandalone.Common.License
{
    /// <summary>
    /// ライセンスファイル（license.slcx）の検証
    ///
    /// ＊ 起動ブロックは行わない。呼び出し元が判定結果に応じてログ等を行う。
    /// </summary>
    public static class LicenseValidator
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LicenseValidator));

        /// <summary>RSA 公開鍵（XML 形式・2048bit）</summary>
        private const string PublicKeyXml = "<RSAKeyValue>" +
            "<Modulus>s5C7d4hxvBOpCUiO5643zoTnRtNRwz2SHshZTbSL5EdvRw3VhLHOICasjtKjoBfIEduqYHzdpoyNZWryKdEU/ObNKduJ7TnAWhySFOXDGthWn5X9I5GqX5NJU+IvKOJA/R+yuuS7K6KUlgHej9EGx04/U0kwt6Q6IcI0j5lVemRNhJYpmb1XqLr+bBV0HzOwef6A72JGXLw5uBnaywoZwjKtM6dQRc2xxeMkn+WkIkti+2F8gcLA19BELlLaiWqOSdsQlkkM+UvUFSmWNTXtgqs/blMMERhqn4yoEESWG5FwJebKeXuDZpUOW+r6n0nQaCYx3xcypyJ9QWyRue7NLw==</Modulus>" +
            "<Exponent>AQAB</Exponent>" +
            "</RSAKeyValue>";

        /// <summary>「まもなく失効」とみなす残日数しきい値</summary>
        private const int ExpiringSoonThresholdDays = 30;

        /// <summary>
        /// 既定パス（Define.StandalonePathConst.LicenseFile）のライセンスを検証する
        /// </summary>
        public static LicenseCheckResult Check()
        {
            return Check(StandalonePathConst.LicenseFile);
        }

        /// <summary>
        /// 指定パスのライセンスファイルを検証する
        /// </summary>
        public static LicenseCheckResult Check(string path)
        {
            // A missing file is NotConfigured rather than Invalid and carries no license or day
            // count.
            if (!System.IO.File.Exists(path))
            {
                logger.Info($"License file does not exist. path={path}");
                return new LicenseCheckResult(LicenseStatus.NotConfigured);
            }

            LicenseDefine license;
            try
            {
                // Any exception here, including XML syntax errors, int.Parse failures and the rule
                // violations ParseXml throws, maps to FormatError.
                license = ParseXml(path);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to parse the license file.", ex);
                return new LicenseCheckResult(
                    LicenseStatus.Invalid,
                    invalidReason: LicenseInvalidReason.FormatError);
            }

            // The signature is checked before any field drives a decision, so the machine codes,
            // OS types and expiry used below are only signed values.
            if (!VerifySignature(license))
            {
                logger.Warn($"License signature verification failed. LicenseId={license.LicenseId}");
                return new LicenseCheckResult(
                    LicenseStatus.Invalid,
                    invalidReason: LicenseInvalidReason.SignatureError);
            }

            var today = DateTime.Now.Date;
            // Both sides are midnight dates, so the difference is whole days: expiry today gives
            // 0, yesterday gives -1, 31 days ahead gives 31.
            var daysRemaining = (int)(license.GetExpiryDate().Date - today).TotalDays;

            // マシンコード照合（本ライセンスのみ。署名検証済み＝改ざん不能）
            if (!license.IsTemporary)
            {
                // Temporary licenses skip machine and OS matching and go straight to the expiry
                // checks.
                var ownCode = MachineCodeProvider.GetMachineCode();
                // The machineCodeUnavailable flag lets callers tell a lookup failure from a code
                // missing from the list.
                if (ownCode == null)
                {
                    // この機器のマシンコードを取得できなかった場合は照合不能扱い
                    logger.Warn(
                        $"Cannot verify the machine because this machine's machine code could not be obtained. " +
                        $"LicenseId={license.LicenseId}");
                    return new LicenseCheckResult(
                        LicenseStatus.MachineMismatch,
                        license,
                        daysRemaining,
                        machineCodeUnavailable: true);
                }
                // 照合対象は署名検証済みの MachineCodes
                var entry = license.MachineCodes.FirstOrDefault(e =>
                    string.Equals(MachineCodeProvider.Normalize(e.Code), ownCode, StringComparison.Ordinal));
                // Each listed code is normalized before an ordinal comparison; the first match
                // wins, and its OsType is the one checked next.
                if (entry == null)
                {
                    logger.Warn(
                        $"This machine's machine code is not included in the license. " +
                        $"LicenseId={license.LicenseId}, machineCode={ownCode}");
                    return new LicenseCheckResult(
                        LicenseStatus.MachineMismatch,
                        license,
                        daysRemaining);
                }
                // 利用形態（OS 種別）の一致判定（判定不能の場合も不一致扱い）
                var actualKey = OsEditionProvider.GetOsType();
                if (actualKey == null)
                {
                    logger.Warn(
                        $"Cannot determine this machine's OS edition. " +
                        $"LicenseId={license.LicenseId}");
                    return new LicenseCheckResult(
                        LicenseStatus.OsTypeMismatch,
                        license,
                        daysRemaining,
                        osTypeUnavailable: true);
                }
                // The stored OS value keeps its file form and is normalized only here; ParseXml
                // already rejected values that normalize to null.
                var licensedKey = OsEditionProvider.Normalize(entry.OsType);
                if (!string.Equals(licensedKey, actualKey, StringComparison.Ordinal))
                {
                    logger.Warn(
                        $"OS edition mismatch. LicenseId={license.LicenseId}, " +
                        $"licensed={licensedKey}, actual={actualKey}");
                    return new LicenseCheckResult(
                        LicenseStatus.OsTypeMismatch,
                        license,
                        daysRemaining);
                }
            }

            // Checked only after the machine checks; 0 days, the expiry day itself, is still
            // valid.
            if (daysRemaining < 0)
            {
                logger.Info(
                    $"License expired. " +
                    $"LicenseId={license.LicenseId}, ExpiresAt={license.ExpiresAt}");
                return new LicenseCheckResult(
                    LicenseStatus.Expired,
                    license,
                    daysRemaining);
            }

            // Temporary licenses never report ExpiringSoon; with 5 days left they still get
            // TemporaryValid.
            if (license.IsTemporary)
            {
                logger.Info(
                    $"Running on a provisional license. LicenseId={license.LicenseId}, {daysRemaining} days remaining");
                return new LicenseCheckResult(
                    LicenseStatus.TemporaryValid,
                    license,
                    daysRemaining);
            }

            // The threshold is inclusive: 30 days left gives ExpiringSoon, 31 gives Valid, and 0
            // also lands here.
            if (daysRemaining <= ExpiringSoonThresholdDays)
            {
                logger.Info(
                    $"License expiring soon. LicenseId={license.LicenseId}, " +
                    $"{daysRemaining} days remaining");
                return new LicenseCheckResult(
                    LicenseStatus.ExpiringSoon,
                    license,
                    daysRemaining);
            }

            return new LicenseCheckResult(LicenseStatus.Valid, license, daysRemaining);
        }

        /// <summary>
        /// XML形式のライセンスファイルを読み込む（対応形式: FormatVersion=3）
        /// </summary>
        private static LicenseDefine ParseXml(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            var root = doc.DocumentElement;
            if (root == null)
            {
                throw new FormatException("ルート要素がありません");
            }

            // 数値を期待する箇所の失敗はすべて解析失敗=形式不正
            var license = new LicenseDefine
            {
                FormatVersion = int.Parse(GetRequired(root, "FormatVersion")),
                LicenseId     = GetRequired(root, "LicenseId"),
                LicenseType   = int.Parse(GetRequired(root, "LicenseType")),
                CustomerName  = GetOptional(root, "CustomerName"),
                LicenseCount  = int.Parse(GetRequired(root, "LicenseCount")),
                ExpiresAt     = GetRequired(root, "ExpiresAt"),
                Signature     = GetRequired(root, "Signature")
            };
            // FormatVersion / LicenseType の厳格化
            if (license.FormatVersion != LicenseDefine.CurrentFormatVersion)
            {
                throw new FormatException(
                    $"対応していない FormatVersion です: {license.FormatVersion}");
            }
            // Restricting LicenseType to 0 or 1 lets IsTemporary act as a two-way switch
            // everywhere else.
            if (license.LicenseType != LicenseDefine.TypeTemporary &&
                license.LicenseType != LicenseDefine.TypeFull)
            {
                throw new FormatException(
                    $"未知の LicenseType です: {license.LicenseType}");
            }
            // MachineCodes は (機器コード, os) で読む。version属性=1 と各 MachineCode の os 必須を解析段階で要求する
            var mcNodes = root["MachineCodes"];
            // The indexer returns the first child element of that name; when absent,
            // MachineCodeVersion stays 0 and the list stays empty.
            if (mcNodes != null)
            {
                // version属性=1 必須
                var ver = (mcNodes as XmlElement)?.GetAttribute("version");
                if (string.IsNullOrEmpty(ver))
                {
                    throw new FormatException("MachineCodes に version 属性がありません");
                }
                license.MachineCodeVersion = int.Parse(ver);
                if (license.MachineCodeVersion != 1)
                {
                    throw new FormatException(
                        $"対応していないマシンコードバージョンです: {license.MachineCodeVersion}");
                }
                foreach (XmlNode node in mcNodes.ChildNodes)
                {
                    if (node is XmlElement machineCodeElement &&
                        machineCodeElement.Name == "MachineCode")
                    {
                        var mc = machineCodeElement.InnerText?.Trim();
                        // A blank MachineCode is skipped rather than rejected, so it needs no os
                        // attribute and does not count toward the checks below.
                        if (!string.IsNullOrEmpty(mc))
                        {
                            // 利用形態（os）属性は必須
                            var os = machineCodeElement.GetAttribute("os")?.Trim();
                            // GetAttribute returns an empty string for a missing attribute, so
                            // missing and blank os both fail here.
                            if (string.IsNullOrEmpty(os))
                            {
                                throw new FormatException("MachineCode に os 属性がありません");
                            }
                            // 既知の os 種別以外は解析失敗
                            if (OsEditionProvider.Normalize(os) == null)
                            {
                                throw new FormatException("未知の os 種別です: " + os);
                            }
                            // 保持値は原形を維持し、正規化後の一致判定は別途
                            license.MachineCodes.Add(new MachineCodeEntry
                            {
                                Code = mc,
                                OsType = os
                            });
                        }
                    }
                }
            }
            // 種別と MachineCodes の整合（仮ライセンスは空・本ライセンスは1件以上。空 MachineCode ノードは除外後に数えたリストで判定）
            if (license.IsTemporary && license.MachineCodes.Count > 0)
            {
                // Counts exclude skipped blanks: a temporary license with only a blank MachineCode
                // passes, and a full license whose entries are all blank fails.
                throw new FormatException("仮ライセンスに MachineCodes が含まれています");
            }
            if (!license.IsTemporary && license.MachineCodes.Count == 0)
            {
                throw new FormatException("本ライセンスに MachineCodes がありません");
            }

            return license;
        }

        private static string GetRequired(XmlElement root, string name)
        {
            // Text is trimmed, so whitespace around values in the file never reaches the signature
            // string.
            var value = root[name]?.InnerText?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                throw new FormatException("必須フィールドがありません: " + name);
            }
            return value;
        }

        private static string GetOptional(XmlElement root, string name)
        {
            // Blank optional values become null; VerifySignature writes a null CustomerName as
            // empty text.
            var value = root[name]?.InnerText?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// 「FormatVersion | LicenseId | LicenseType | CustomerName | LicenseCount | ExpiresAt | MachineCodeVersion | MC1:OS,MC2:OS ...」の形で署名を検証する
        /// </summary>
        private static bool VerifySignature(LicenseDefine license)
        {
            // Any exception while building the string, decoding the signature or verifying counts
            // as a failed signature, including invalid Base64.
            try
            {
                // マシンコードと利用形態を一体で署名対象にする。仮ライセンスは空文字
                var machineCodeVersionPart = license.MachineCodes.Count > 0
                    ? license.MachineCodeVersion.ToString()
                    : string.Empty;
                // Codes join in file order as Code:OsType in their trimmed file text, so
                // reordering or recasing entries changes the signed string.
                var machineCodesPart = string.Join(",",
                    license.MachineCodes.Select(e => e.Code + ":" + e.OsType));
                // A temporary license without a customer name gives 3|id|0||count|expiry||, with
                // both the version part and the code list empty.
                var signTarget = $"{license.FormatVersion}|{license.LicenseId}|{license.LicenseType}|{license.CustomerName ?? ""}" +
                                 $"|{license.LicenseCount}|{license.ExpiresAt}|{machineCodeVersionPart}|{machineCodesPart}";
                var signTargetBuffer = Encoding.UTF8.GetBytes(signTarget);
                var signature = Convert.FromBase64String(license.Signature);

                byte[] signTargetHash;
                using (var sha256 = SHA256.Create())
                {
                    signTargetHash = sha256.ComputeHash(signTargetBuffer);
                }

                using (var rsa = new RSACryptoServiceProvider())
                {
                    // 鍵を CSP に永続化しない
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);

                    // VerifyHash on RSACryptoServiceProvider uses PKCS#1 v1.5 padding, so the
                    // license must be signed with that scheme over the same SHA-256 digest.
                    return rsa.VerifyHash(
                        signTargetHash,
                        CryptoConfig.MapNameToOID("SHA256"),
                        signature);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("An exception occurred during signature verification.", ex);
                return false;
            }
        }
    }
}
