/*
 * Maps user-verification requirement values to and from their string names with one lookup table.
 */
using System.Collections.Generic;

namespace Misaria.Norterel.Fido2.Network.Data {
    public static class UserVerificationRequirementExt {

        private static Dictionary<UserVerificationRequirement, string> nameMap =
            new Dictionary<UserVerificationRequirement, string>() {
                {UserVerificationRequirement.Discouraged, "discouraged"},
                {UserVerificationRequirement.Preferred, "preferred"},
                {UserVerificationRequirement.Required, "required"},
                {UserVerificationRequirement.Unknown, "unknown"}
            };

        /// <summary>
        /// Uses a linear search by name. Any unmatched or null name gives Unknown, for example
        /// "sometimes" gives Unknown.
        /// </summary>
        public static UserVerificationRequirement Decode(string name) {
            foreach (var kv in nameMap) {
                if (kv.Value == name) {
                    return kv.Key;
                }
            }
            return UserVerificationRequirement.Unknown;
        }

        public static string GetName(this UserVerificationRequirement requirement) {
            // Indexes the table directly, so a value outside the four mapped ones throws
            // KeyNotFoundException instead of returning null.
            return nameMap[requirement];
        }
    }
}
