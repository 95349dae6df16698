/*
 * Maps the Algorithm enum to and from integer algorithm codes and text names, using one static
 * table for both directions. Decoding scans the table for a matching code or name and falls back
 * to Unknown. Encoding indexes the table directly, so the value must be listed there. The FromCbor
 * overloads choose integer or string decoding from the type of the CBOR item.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public static class AlgorithmExt
    {
        /// <summary>
        /// Pairs a text name with one or more integer codes; the first code is the one written when
        /// encoding.
        /// </summary>
        private class AlgorithmParameter
        {
            public string Name { get; private set; }
            public int[] Code { get; private set; }

            public AlgorithmParameter(string name, int code)
            {
                this.Name = name;
                this.Code = new int[] { code };
            }

            public AlgorithmParameter(string name, params int[] codeAry)
            {
                this.Name = name;
                this.Code = codeAry;
            }
        }

        /// <summary>
        /// Every code and every name appears in only one entry, so any input matches at most one
        /// entry and the scan order does not matter. ES256 and ES512 each carry a second code that
        /// is only read, never written: Decode(-260) gives ES256, while ES256.EncodeToInt() gives
        /// -7.
        /// </summary>
        private static Dictionary<Algorithm, AlgorithmParameter> parameterMap = new Dictionary<Algorithm, AlgorithmParameter>
        {
            { Algorithm.Unknown,          new AlgorithmParameter ("unknown",       -1) },
            { Algorithm.ES256,            new AlgorithmParameter ("ES256",         -7, -260) },
            { Algorithm.ES384,            new AlgorithmParameter ("ES384",         -35) },
            { Algorithm.ES512,            new AlgorithmParameter ("ES512",         -36, -261) },
            { Algorithm.RS256,            new AlgorithmParameter ("RS256",         -257) },
            { Algorithm.RS384,            new AlgorithmParameter ("RS384",         -258) },
            { Algorithm.RS512,            new AlgorithmParameter ("RS512",         -259) },
            { Algorithm.PS256,            new AlgorithmParameter ("PS256",         -37) },
            { Algorithm.PS384,            new AlgorithmParameter ("PS384",         -38) },
            { Algorithm.PS512,            new AlgorithmParameter ("PS512",         -39) },
            { Algorithm.ECDH_ES_HKDF256,  new AlgorithmParameter ("ECDH_ES_HKDF256", -25) },
            { Algorithm.RS1,              new AlgorithmParameter ("RS1",           -65535)},
            { Algorithm.EdDSA,            new AlgorithmParameter ("EdDSA",         -8) }
        };

        /// <summary>
        /// Any code not listed returns Unknown; -1 also decodes to Unknown through its own entry.
        /// </summary>
        public static Algorithm Decode(int algCode)
        {
            foreach (KeyValuePair<Algorithm, AlgorithmParameter> pair in parameterMap)
            {
                if (pair.Value == null) { continue; }
                if (pair.Value.Code.Contains(algCode)) { return pair.Key; }
            }
            return Algorithm.Unknown;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "es256" gives Unknown. After the table scan,
        /// the text "-7" is also taken as ES256, so a code written as a string is accepted for that
        /// one algorithm only.
        /// </summary>
        public static Algorithm Decode(string algName)
        {
            foreach (KeyValuePair<Algorithm, AlgorithmParameter> pair in parameterMap)
            {
                if (pair.Value == null) { continue; }
                if (pair.Value.Name == algName) { return pair.Key; }
            }

            if(algName == "-7") { return Algorithm.ES256; }
            return Algorithm.Unknown;
        }

        /// <summary>
        /// Uses the dictionary indexer, so a value missing from the table throws
        /// KeyNotFoundException instead of returning a default.
        /// </summary>
        public static int EncodeToInt(this Algorithm alg)
        {
            return parameterMap[alg].Code[0];
        }
        public static string GetName(this Algorithm alg)
        {
            return parameterMap[alg].Name;
        }

        /// <summary>
        /// An absent key yields Unknown rather than an exception; a present key is decoded by the
        /// overload below.
        /// </summary>
        public static Algorithm FromCbor(CBORObject cbor, string name)
        {
            if (cbor[name] == null)
            {
                return Algorithm.Unknown;
            }
            return FromCbor(cbor[name]);
        }

        /// <summary>
        /// A number goes through GetInt and the code table; any other item is read with GetString
        /// and matched by name, which also accepts the text -7.
        /// </summary>
        public static Algorithm FromCbor(CBORObject cbor)
        {
            if (cbor.IsNumber)
            {
                return Decode(cbor.GetInt());
            }
            else
            {
                return Decode(cbor.GetString());
            }
        }
    }
}
