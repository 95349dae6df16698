/*
 * Describes one acceptable credential algorithm and type, as found in the pubKeyCredParams list,
 * and converts it to and from a CBOR map.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using PeterO.Cbor;
using System;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PublicKeyCredentialParameters
    {
        /// <summary>
        /// Gets or sets the PublicKeyCredential Type
        /// </summary>
        public PublicKeyCredentialType Type { get; set; }

        /// <summary>
        /// Gets or sets the PublicKeyCredential Algorithm
        /// </summary>
        public Algorithm Algorithm { get; set; }

        public CBORObject ToCbor()
        {
            CBORObject pkParam = CBORObject.NewMap();
            // The algorithm goes out as an integer identifier through AlgorithmExt, while the type
            // goes out as its string name.
            pkParam["alg"] = CBORObject.FromObject(AlgorithmExt.EncodeToInt(Algorithm));
            pkParam["type"] = CBORObject.FromObject(Type.GetName());

            return pkParam;
        }

        public static PublicKeyCredentialParameters FromCbor(CBORObject cbor) {
            return FromCbor<PublicKeyCredentialParameters>(cbor);
        }

        /// <summary>
        /// Reads "alg" and "type" back with the matching decoders. It is protected and generic so
        /// subclasses can build their own type from the same fields.
        /// </summary>
        protected static T FromCbor<T>(CBORObject cbor) where T : PublicKeyCredentialParameters, new() {
            T po = new T {
                Algorithm = AlgorithmExt.FromCbor(cbor, "alg"),
                Type = PublicKeyCredentialTypeExt.FromCbor(cbor, "type")
            };

            return po;
        }
    }
}
