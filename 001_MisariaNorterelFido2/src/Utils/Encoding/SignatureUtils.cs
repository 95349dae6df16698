/*
 * Turns a DER-encoded ECDSA signature into the raw form with r and s side by side, each normalised
 * to at least 32 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Misaria.Norterel.Fido2.Utils.Encoding
{
    public static class SignatureUtils
    {
        public static byte[] ConvertAsn1DerToEcdsaSigValue(byte[] signature)
        {
            // Strips leading zero bytes, then left-pads with zeros to 32 bytes. A 33-byte r
            // starting with 0x00 becomes 32 bytes, and a 31-byte r gains one leading zero. A value
            // still longer than 32 bytes after stripping keeps its full length.
            Func<byte[], byte[]> changeLength = (input) =>
            {
                var m = new List<byte>(input);
                while (m.Count > 0 && m[0] == 0) { m.RemoveAt(0); }
                while (m.Count < 32) { m.Insert(0, 0); }
                return m.ToArray();
            };

            // Parsing expects each length to fit in a single byte. The tag and length bytes are
            // read only to step past them.
            MemoryStream ms = new MemoryStream(signature);
            ms.ReadByte();  /*0x30*/
            ms.ReadByte();  /*len*/
            ms.ReadByte();  /*0x02*/
            byte[] rdat = new byte[ms.ReadByte()];
            ms.Read(rdat, 0, rdat.Length);
            rdat = changeLength(rdat);
            ms.ReadByte();  /*0x02*/
            byte[] sdat = new byte[ms.ReadByte()];
            ms.Read(sdat, 0, sdat.Length);
            sdat = changeLength(sdat);

            // For P-256 signatures the result is 64 bytes, r followed by s.
            byte[] result = new byte[rdat.Length + sdat.Length];
            rdat.CopyTo(result, 0);
            sdat.CopyTo(result, rdat.Length);

            return result;
        }
    }
}
