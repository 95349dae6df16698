/*
 * Converts attestation conveyance preferences to and from their lowercase text names through one
 * lookup table, defaulting to None on decode.
 */
using System.Collections.Generic;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public static class AttestationConveyancePreferenceExt
    {
        private static Dictionary<AttestationConveyancePreference, string> nameMap = new Dictionary<AttestationConveyancePreference, string> {
            { AttestationConveyancePreference.None, "none" },
            { AttestationConveyancePreference.Indirect, "indirect" },
            { AttestationConveyancePreference.Direct, "direct" },
            { AttestationConveyancePreference.Enterprise, "enterprise" }
        };
        /// <summary>
        /// Any name not in the table, including null or a different case such as "Direct", decodes
        /// to None.
        /// </summary>
        public static AttestationConveyancePreference Decode(string name)
        {
            foreach (KeyValuePair<AttestationConveyancePreference, string> pair in nameMap)
            {
                if (pair.Value == name)
                {
                    return pair.Key;
                }
            }
            return AttestationConveyancePreference.None;
        }

        /// <summary>
        /// Indexes the table, so a value other than the four listed throws KeyNotFoundException.
        /// </summary>
        public static string GetName(this AttestationConveyancePreference preference)
        {
            return nameMap[preference];
        }
    }
}
