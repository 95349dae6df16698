/*
 * Holds one account's encrypted logon password data and converts it to and from a CBOR map keyed
 * by property name. ToCbor writes each string property, with null as empty, and the crypt type as
 * an integer. FromCbor reverses this and turns empty strings back into null for every field but
 * Sid, so after a round trip a null Sid comes back as an empty string.
 */
using System;
using System.Text;
using PeterO;
using PeterO.Cbor;
using Newtonsoft.Json.Linq;
using Misaria.Norterel.Fido2.Utils.Cbor;

namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    public class LogonPasswordItem
    {
        public string Sid {  get; set; }

        /// <summary>
        /// Encrypted password [base64 encode].
        /// </summary>
        public string CryptedPassword { get; set; }

        /// <summary>
        /// Password encrypted with an AAGUID-based key [base64 encode].
        /// </summary>
        public string AaguidCryptedPassword { get; set; }
        /// <summary>
        /// Defaults to HmacSecret for new items, and FromCbor uses the same value when a map has no
        /// CryptType key.
        /// </summary>
        public LogonPasswordCryptType CryptType { get; set; } = LogonPasswordCryptType.HmacSecret;

        /// <summary>
        /// base64 credential id of the credential this item belongs to.
        /// </summary>
                 public string MasterCredentialId { get; set; }
        public string RemoteMachineCryptedPassword { get; set; }

        // CBOR serialization. Null strings are written as empty strings.
        public PeterO.Cbor.CBORObject ToCbor()
        {
            PeterO.Cbor.CBORObject entry = PeterO.Cbor.CBORObject.NewMap();
            entry["Sid"]                         = PeterO.Cbor.CBORObject.FromObject(Sid ?? string.Empty);
            entry["CryptedPassword"]              = PeterO.Cbor.CBORObject.FromObject(CryptedPassword ?? string.Empty);
            entry["AaguidCryptedPassword"]        = PeterO.Cbor.CBORObject.FromObject(AaguidCryptedPassword ?? string.Empty);
            // Stored as the enum's integer value, which FromCbor casts straight back, so
            // renumbering LogonPasswordCryptType members would change how existing maps are read.
            entry["CryptType"]                    = PeterO.Cbor.CBORObject.FromObject((int)CryptType);
            entry["MasterCredentialId"]                    = PeterO.Cbor.CBORObject.FromObject(MasterCredentialId ?? string.Empty);
            entry["RemoteMachineCryptedPassword"] = PeterO.Cbor.CBORObject.FromObject(RemoteMachineCryptedPassword ?? string.Empty);
            return entry;
        }

        public static LogonPasswordItem FromCbor(PeterO.Cbor.CBORObject cbor)
        {
            // MasterCredentialId and RemoteMachineCryptedPassword are checked with ContainsKey
            // first and become null when absent. The two other passwords go through NullIfEmpty
            // without that check. Sid keeps an empty value as it is.
            return new LogonPasswordItem
            {
                Sid                       = cbor.GetString("Sid"),
                CryptedPassword           = NullIfEmpty(cbor.GetString("CryptedPassword")),
                AaguidCryptedPassword     = NullIfEmpty(cbor.GetString("AaguidCryptedPassword")),
                CryptType                 = cbor.ContainsKey("CryptType")
                                                ? (LogonPasswordCryptType)cbor.GetInt("CryptType")
                                                : LogonPasswordCryptType.HmacSecret,
                MasterCredentialId              = cbor.ContainsKey("MasterCredentialId")
                                                ? NullIfEmpty(cbor.GetString("MasterCredentialId")) : null,
                RemoteMachineCryptedPassword = cbor.ContainsKey("RemoteMachineCryptedPassword")
                                                ? NullIfEmpty(cbor.GetString("RemoteMachineCryptedPassword")) : null
            };
        }

        /// <summary>Returns null for a null or empty string.</summary>
        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
