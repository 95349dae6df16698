/*
 * Supplies a SignatureDescription that ties the rsa-sha256 XML-DSig algorithm URI to RSA PKCS#1
 * v1.5 signing with SHA-256, so that SignedXml can check signatures declared with that URI.
 * Register must run before verification; SignaturedXmlUtils calls it from its static constructor.
 * CryptoConfig then creates instances through the parameterless constructor and calls
 * CreateFormatter or CreateDeformatter with the signing key.
 */
using System.Security.Cryptography;
using log4net;

namespace Misaria.Norterel.Standalone.Common.Security.Signature
{
    /// <summary>
    /// デフォルト設定で処理に失敗する問題を回避するためにSignatureDescriptorを実装する
    /// デフォルト提供
    /// http://www.w3.org/2001/04/xmldsig-more#rsa-sha256
    /// ⇒　フレームワークの提供対象はSHA1
    /// </summary>
    public class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        // ロガー
        static readonly ILog logger;

        /// <summary>
        /// RSAPKCS1SHA256SignatureDescriptionのアルゴリズムを追加
        /// </summary>
        public static void Register()
        {
            // CryptoConfig.AddAlgorithm maps the URI to this type for the whole process; SignedXml
            // resolves the SignatureMethod URI through CryptoConfig.
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), @"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        static RSAPKCS1SHA256SignatureDescription()
        {
            //log4net initial processing
            logger = LogManager.GetLogger("RSAPKCS1SHA256SignatureDescription");
        }

        /// <summary>
        /// constructor
        /// </summary>
        public RSAPKCS1SHA256SignatureDescription()
        {
            logger.Debug("start RSAPKCS1SHA256SignatureDescription constructor.");
            // These are names, not types; CryptoConfig.CreateFromName resolves them when a
            // formatter, deformatter or digest is needed.
            this.KeyAlgorithm = @"System.Security.Cryptography.RSACryptoServiceProvider";
            this.DigestAlgorithm = @"System.Security.Cryptography.SHA256";
            this.FormatterAlgorithm = @"System.Security.Cryptography.RSAPKCS1SignatureFormatter";
            this.DeformatterAlgorithm = @"System.Security.Cryptography.RSAPKCS1SignatureDeformatter";
        }

        /// <summary>
        /// CreateDeformatter
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>CreateDeformatter</returns>
        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            logger.Debug("start CreateDeformatter.");
            // The cast holds because DeformatterAlgorithm names an AsymmetricSignatureDeformatter
            // type.
            AsymmetricSignatureDeformatter item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(this.DeformatterAlgorithm);
            item.SetKey(key);
            // The hash set here must match DigestAlgorithm, because the PKCS#1 padding embeds the
            // hash algorithm's identifier; a mismatch makes every check fail.
            item.SetHashAlgorithm("SHA256");
            logger.Debug("finish CreateDeformatter.");
            return item;
        }

        /// <summary>
        /// CreateFormatter
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>CreateFormatter</returns>
        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            logger.Debug("start CreateFormatter.");
            // Same construction as CreateDeformatter, for producing signatures with a private key.
            AsymmetricSignatureFormatter item = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(this.FormatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm("SHA256");
            logger.Debug("finish CreateFormatter.");
            return item;
        }
    }
}
