/*
 * Reads an XML document that carries one enveloped XML-DSig signature, verifies it, and
 * deserializes it into T with XmlSerializer. VerifyXmlCertificate accepts the signature only if
 * the certificate embedded in KeyInfo hashes (SHA-256) to the expected CertHash value. It throws
 * on a missing or repeated Signature element or a foreign certificate, and returns false when the
 * signature itself does not match. When the first check returns false, ReadSignaturedXml verifies
 * the built-in reference document CorrectSignatureXml. If that document verifies too, the input is
 * checked once more, and a second false throws CryptographicException. If the reference document
 * fails as well, the input is deserialized anyway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace Misaria.Norterel.Standalone.Common.Security.Signature
{
    /// <summary>
    /// 署名付きxmlを扱うツール
    /// </summary>
    public static class SignaturedXmlUtils
    {
        /// <summary>
        /// A complete signed reference document, used only as a control sample to test whether
        /// signature checking works in this environment.
        /// </summary>
        private const string CorrectSignatureXml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?><CorrectSignatureXml><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo><CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"/><SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\"/><Reference URI=\"\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\"/><Transform Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"/></Transforms><DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"/><DigestValue>4ei7gbUhNhZ9b3WqARjgX9A7hS2khiGDrgyVk4HVNtU=</DigestValue></Reference></SignedInfo><SignatureValue>OGzE9kKc2rZSORO/bcA/DHOnXIIQcRjtvqHYZ6Rn3/xVw8gnPSTvAqSsgefFDq35TiskG4ixEPPgqHy+jszH1RA453nR34X8fROKSKazljhJ0MfiZSURYqiT+FBLLBiFGrpIruiOkF0d2vLo7rd8fEerAHFOuRWKlTmoorlV9x1Ap9RmrxElqgzrK603oXv0wYVgBIpjqyQaluTJxUgDCAijILVF+TL+0Z1apVCbfCR+F6UlMSO9KDtgjsgkIpUgAL579FZhVpcsEEtbKUCFVNHpmP386NObPiN2cgloNigjNdOuIyg7ecbrCMtID6fxBQmO4SKdF3QepEg/0Z0ImxcdBS2PQDJ0w9ephAvOBR4vRex+1xwGy9KT8pQDqPl7BvHGBZWDBfAEQXqniv4ATbnn0GVc9MoP5zpQn8HC09EARLBkEE1vofINBIkFd3vk1epBXNfhvmLtAjM3eyvkNmGCppFzEIecBSRGn5YpSRE9MmoHC7u7UBFrgC9Pckze</SignatureValue><KeyInfo><X509Data><X509Certificate>MIIEUjCCAroCCQDr2Nf8NvHC4zANBgkqhkiG9w0BAQsFADBqMQswCQYDVQQGEwJK\r\nUDEOMAwGA1UECAwFVG9reW8xEzARBgNVBAcMClNoaWJ1eWEta3UxGjAYBgNVBAoM\r\nEVNPRlRHSUtFTiBDby4sTHRkMRowGAYDVQQLDBFTT0ZUR0lLRU4gQ28uLEx0ZDAg\r\nFw0yMDA4MjEwNzQxNTZaGA8zMDE5MTIyMzA3NDE1NlowajELMAkGA1UEBhMCSlAx\r\nDjAMBgNVBAgMBVRva3lvMRMwEQYDVQQHDApTaGlidXlhLWt1MRowGAYDVQQKDBFT\r\nT0ZUR0lLRU4gQ28uLEx0ZDEaMBgGA1UECwwRU09GVEdJS0VOIENvLixMdGQwggGi\r\nMA0GCSqGSIb3DQEBAQUAA4IBjwAwggGKAoIBgQC/3t3lHfOpLFqDWmCuHe7C0wE8\r\ncks6uEMtolc/U2IYrFNruOYEvZKgIyzJvIoDBZSLPaQ/fbmUOPQ+d52kj2hy8oRO\r\n9uXe5jtOSdoHGP1CsCbr4qhS271mcfHnFkLumMrxEO+b2oaZsr/jmLUs58AmgUX+\r\nqclrE8PBtkz1cMuW2yYB0LEe869tYKgzO3YIkfe7RdrOjYU9uYrfcL+PqZzgjdUK\r\nST4w5y94pVGJDaxTcnZu/1Szzc2359HwJ1/JlJc2ig/hP34UOAWEsaLIN1QHBJiQ\r\nSqPDXrpCqJzhaU/RexCelFqbZSPLrwHTta5icBEKCk5qchetT42NjqhZbpUcUkyl\r\ntP5vOQLhT/myW5ss9gqTEdTZXgq/ImlCJjKLjdQdwXR3w/eWSKdnTr7Quhim3FKH\r\nLh299upCisIGCCMdp8f+YHqNKJJ1JwsBsc5OcL56bmEy+aEczQx4abxnEjivui4M\r\nKEdacHOV6fsveZ7LG6qoi0min/RQr1Ph47V0EMsCAwEAATANBgkqhkiG9w0BAQsF\r\nAAOCAYEAS0j95SsvyZuIuTha6Uiw1Q6uRmrA/zNUMbM0gdcFetgpxb4AmVMJ2Th5\r\nIBOPXW78MBHK/0fkh8jEcnSJJk9x0M9WcGhKa4NCGfzg0815iB62FMBYAYK2hJvC\r\n9KPUsEwJLzHepPU8mp3I+1UK3MfUQ0jWmFPrgxDSyjlRYSSgfRYFxUsWlin8B6wq\r\n4HtHgFaGFvoWjzndb2Yurt/8PR0sCk4K4a/w7DghjEtegIWN1DG53lT0jjv2Vxyv\r\nJzZqaGrUc+LDJzBZqPGst89+jhSG5vvP3CeaiPE7SLFkSw8Y8F38PmGv5BkkOzhA\r\nndxmASNgBg3Ve6YJp3j0f6IoiImvsz5QOmSCxJsswcLYztty5up8cvHjCpWS0r9k\r\nxWsH7H835yyrbjRbpwc9vZdZAXFLEoL6/0cM4RNOMgIDJ9HSG8B5e8UY8uPiAO5Q\r\nVLxLLaH14435KIaArXC48x1ztuGPdNCV2feTeBE/5rZzlPyMiD1VPOwubgXsPwDA\r\nZT9GlO8p\r\n</X509Certificate></X509Data></KeyInfo></Signature></CorrectSignatureXml>";

        /// <summary>
        /// ハッシュ単位で比較する。
        /// </summary>
        private static readonly byte[] CertHash = Security.VulnerableCipher.Decrypt(120, new byte[] {
            0x64, 0x72, 0x0D, 0x8C, 0x17, 0xB1, 0x17, 0x22,
            0x99, 0x65, 0xE3, 0x87, 0x8A, 0xF9, 0x2F, 0x39,
            0x60, 0x7A, 0xA0, 0x79, 0x81, 0x34, 0xB8, 0xDC,
            0x92, 0x1D, 0xFF, 0x64, 0x09, 0x38, 0x9C, 0xC6
        });

        // ロガー
        static readonly ILog logger;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        static SignaturedXmlUtils()
        {
            //Register RSAPKCS1SHA256SignatureDescription
            RSAPKCS1SHA256SignatureDescription.Register();

            // Logger
            logger = LogManager.GetLogger("SignaturedXmlUtils");
        }

        /// <summary>
        /// 署名付きxmlインスタンスを読み込み
        /// </summary>
        /// <typeparam name="T">インスタンスの型</typeparam>
        /// <param name="s">入力</param>
        /// <returns>署名付きxmlインスタンス</returns>
        public static T ReadSignaturedXml<T>(Stream s) where T : class
        {
            // Reads a signed XML stream, verifies it and returns it as T.
            logger.Debug("start ReadSignaturedXml.");

            // Every exception, including verification failures, is logged and rethrown unchanged.
            try
            {
                // 戻り値
                T result = null;

                // xmlの存在チェック
                using (var memoryStream = new MemoryStream())
                {
                    // The input is buffered because it is read twice, once by XmlDocument and once
                    // by XmlSerializer; this also lets non-seekable streams be used.
                    s.CopyTo(memoryStream);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    // A null XmlResolver stops the loader from fetching external resources.
                    // Whitespace is not preserved, so the signature is checked over the document
                    // as loaded this way.
                    XmlDocument doc = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
                    doc.Load(memoryStream);
                    logger.Debug("xml is loaded.");

                    // 署名付きxmlをチェックする
                    if (!VerifyXmlCertificate(doc))
                    {
                        logger.Debug("First verify is failed.");

                        //正しい文書で試してみる
                        XmlDocument correctDoc = new XmlDocument { PreserveWhitespace = false };
                        // The constant is loaded fresh each time a first verification returns
                        // false.
                        correctDoc.LoadXml(CorrectSignatureXml);
                        // A false result here means the environment cannot verify even the
                        // reference document, and verification of the input is abandoned.
                        if (!VerifyXmlCertificate(correctDoc))
                        {
                            logger.Debug("correctXml verify is failed. Cancel verify xml.");
                        }
                        else
                        {
                            logger.Debug("correctXml verify is successed.");

                            // ここで成功しない場合は署名が間違い。Downgradingとする。
                            if (!VerifyXmlCertificate(doc))
                            {
                                // Reached only when the reference verifies but the input still
                                // does not.
                                logger.Warn("Verification failed: Signature was not match.");
                                throw new CryptographicException("Verification failed: Signature was not match.");
                            }
                            else
                            {
                                logger.Debug("Second verify is successed.");
                            }
                        }
                    }

                    // デシリアライズ
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    // Deserialization reads the buffered raw bytes again, not the XmlDocument that
                    // was verified.
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    // The "as" cast yields null rather than throwing if the deserialized object is
                    // not a T.
                    result = serializer.Deserialize(memoryStream) as T;
                }
                return result;
            }

            catch (Exception e)
            {
                logger.Warn("ReadSignaturedXml error.", e);
                // A bare throw keeps the original stack trace.
                throw;
            }
            finally
            {
                logger.Debug("finish ReadSignaturedXml.");
            }
        }

        /// <summary>
        /// 署名付きxmlインスタンスを読み込み
        /// </summary>
        /// <typeparam name="T">インスタンスの型</typeparam>
        /// <param name="filePath">ファイルパス</param>
        /// <returns>署名付きxmlインスタンス</returns>
        public static T ReadSignaturedXml<T>(string filePath) where T : class
        {
            // 戻り値
            T result = null;
            // FileShare.ReadWrite lets other processes keep the file open, even for writing, while
            // it is read.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                result = ReadSignaturedXml<T>(fs);
            }
            return result;
        }

        /// <summary>
        /// 証明書チェック
        /// </summary>
        /// <param name="doc">検証対象の文章</param>
        /// <returns>証明書が一致しているかを検査した結果</returns>
        public static bool VerifyXmlCertificate(XmlDocument doc)
        {
            logger.Debug("Start VerifyXmlCertificate.");

            try
            {
                //--------------------
                // 引数チェック
                //--------------------
                if (doc == null)
                {
                    // Like every error in this method, it is logged and rethrown by the catch
                    // below rather than returned as false.
                    throw new ArgumentException("XmlDocument is null.");
                }

                // 署名付きXMLインスタンスを作成
                logger.Debug("Create SignedXml instance.");
                SignedXml signedXml = new SignedXml(doc);

                // 署名対象エレメントを取得
                logger.Debug("Get Signature elements.");
                // GetElementsByTagName matches the element name at any depth, so exactly one
                // Signature element must exist anywhere in the document.
                XmlNodeList nodeList = doc.GetElementsByTagName("Signature");

                // 署名対象エレメントが存在しない場合
                if (nodeList.Count <= 0)
                {
                    throw new CryptographicException("Verification failed: No Signature was found in the document.");
                }
                else if (nodeList.Count >= 2)
                {
                    throw new CryptographicException("Verification failed: More that one signature was found for the document.");
                }

                //署名で使用されている公開鍵を取得
                logger.Debug("Get X509 Elements.");
                // The first X509Certificate element found in the document supplies the
                // verification key.
                XmlNodeList xnl = doc.GetElementsByTagName("X509Certificate");

                //X509インスタンスを作成
                logger.Debug("Create X509 instance.");
                // InnerText is the base64 DER encoding of the certificate.
                byte[] xmlCertBytes = Convert.FromBase64String(xnl[0].InnerText);

                // 認証書の検査
                byte[] checkHash = null;
                using (var sha256 = SHA256.Create())
                {
                    checkHash = sha256.ComputeHash(xmlCertBytes);
                }
                // The key used to check the signature comes from the document itself. This hash
                // comparison pins it to the one expected certificate, so a document signed with
                // any other certificate is rejected before any signature check.
                if (!checkHash.SequenceEqual(CertHash))
                {
                    throw new CryptographicException("Verification failed: Certificate is not for this app.");
                }

                // Built from the same bytes that passed the hash check.
                X509Certificate2 cert = new X509Certificate2(xmlCertBytes);

                // 署名付きxmlを読み込み
                logger.Debug("Load xml.");
                // Loads the single Signature element found above into SignedXml.
                signedXml.LoadXml((XmlElement)nodeList[0]);

                // 署名チェック
                logger.Debug("Check signature.");
                // CheckSignature validates the reference digests and the SignedInfo signature with
                // the pinned public key; the rsa-sha256 method resolves through the description
                // registered in the static constructor.
                bool result = signedXml.CheckSignature(cert.PublicKey.Key);
                logger.Debug("Check signature result:" + result.ToString());
                return result;
            }
            catch (Exception e)
            {
                logger.Warn("VerifyXmlCertificate error.", e);
                throw;
            }
            finally
            {
                logger.Debug("Finish VerifyXmlCertificate.");
            }
        }
    }
}
