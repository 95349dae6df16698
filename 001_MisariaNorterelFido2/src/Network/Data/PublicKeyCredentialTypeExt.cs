/*
 * Converts PublicKeyCredentialType values to and from their string names using one two-entry
 * table. Lookups by name fall back to Unknown, and the CBOR helpers read a named entry or a string
 * node.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using PeterO.Cbor;
using System.Collections.Generic;
using System.Text;

namespace Misaria.Norterel.Fido2.Network.Data {
    public static class PublicKeyCredentialTypeExt {

        private static Dictionary<PublicKeyCredentialType, string> nameMap =
            new Dictionary<PublicKeyCredentialType, string>() {
                {PublicKeyCredentialType.Unknown, "unknown"},
                {PublicKeyCredentialType.PublicKey, "public-key"}
            };

        /// <summary>
        /// Returns null for any enum value that is not in the table, rather than throwing.
        /// </summary>
        public static string GetName(this PublicKeyCredentialType type) {
            if (!nameMap.ContainsKey(type)) {
                return null;
            }

            return nameMap[type];
        }

        /// <summary>
        /// Uses a linear search over the table. Example: "public-key" gives PublicKey, while "foo"
        /// or null gives Unknown.
        /// </summary>
        public static PublicKeyCredentialType GetCredentialTypeByName(string name) {
            foreach (var kv in nameMap) {
                if (kv.Value == name) {
                    return kv.Key;
                }
            }

            return PublicKeyCredentialType.Unknown;
        }

        public static PublicKeyCredentialType FromCbor(CBORObject obj, string name) {
            // A missing entry gives Unknown. The cast to object makes this a plain reference null
            // check.
            if ((object)obj[name] == null) {
                return PublicKeyCredentialType.Unknown;
            }

            return obj[name].FromCbor();
        }

        public static PublicKeyCredentialType FromCbor(this CBORObject obj) {
            return GetCredentialTypeByName(obj.GetString());
        }
    }
}
