/*
 * Parses and rebuilds the attested credential data block, laid out as a 16-byte AAGUID, a two-byte
 * credential-id length, the credential id, and then a CBOR-encoded public key. Decode and Encode
 * use the same layout, and NetworkEndianUtils converts the length field in both directions.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using Misaria.Norterel.Fido2.Utils.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using PeterO.Cbor;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class AttestationData
    {
        private static readonly ILog _Log = LogManager.GetLogger("AttestationData");

        public byte[] Aaguid { get; set; }
        public byte[] CredentialId { get; set; }
        public CredentialPublicKey PublicKey { get; set; }

        public static AttestationData Decode(byte[] data)
        {
            var info = new AttestationData();
            // 18 bytes is the minimum that holds the AAGUID plus the length field; shorter input
            // is rejected before any slicing.
            if(data.Length < 18)
            {
                throw new ArgumentException("Invalid input");
            }

            info.Aaguid = data.Take(16).ToArray();
            var credIdLen = NetworkEndianUtils.ToInt16(data.Skip(16).Take(2).ToArray());

            // With a length of 32, the id is bytes 18 to 49 and the key CBOR starts at offset 50;
            // one CBOR item is read from there, and any bytes after it are ignored.
            info.CredentialId = data.Skip(18).Take(credIdLen).ToArray();
            CBORObject cbor;
            using (var ms = new MemoryStream(data.Skip(18 + credIdLen).ToArray()))
            {
                cbor = CBORObject.Read(ms);
            }

            info.PublicKey = CredentialPublicKey.FromCbor(cbor);
            return info;
        }

        public byte[] Encode()
        {
            var temp = new List<byte>();
            temp.AddRange(Aaguid);
            // The id length is written as a short, matching the two-byte field that Decode reads;
            // the key is appended only when set.
            temp.AddRange(NetworkEndianUtils.Serialize((short)CredentialId.Length));
            temp.AddRange(CredentialId);
            if (PublicKey != null)
            {
                temp.AddRange(PublicKey.ToCbor().EncodeToBytes());
            }
            return temp.ToArray();
        }


    }
}
