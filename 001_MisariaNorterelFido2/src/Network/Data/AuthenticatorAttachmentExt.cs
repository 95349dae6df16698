/*
 * Converts AuthenticatorAttachment values to and from their lower-case wire names through a single
 * dictionary that both directions use.
 */
using System.Collections.Generic;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// Extensions for AuthenticatorAttachment.
    /// </summary>
    public static class AuthenticatorAttachmentExt
    {
        /// <summary>
        /// Name map.
        /// </summary>
        private static Dictionary<AuthenticatorAttachment, string> nameMap = new Dictionary<AuthenticatorAttachment, string>()
        {
            { AuthenticatorAttachment.CrossPlatform, "cross-platform" },
            { AuthenticatorAttachment.Platform, "platform" },
            { AuthenticatorAttachment.Unknown, "unknown" }
        };


        /// <summary>
        /// Decode name into AuthenticatorAttachment.
        /// </summary>
        /// <param name="name">name.</param>
        /// <returns>AuthenticatorAttachment</returns>
        public static AuthenticatorAttachment Decode(string name)
        {
            // Linear scan by value with ordinal, case-sensitive comparison: "platform" gives
            // Platform, but "Platform", null or any unlisted text gives Unknown.
            foreach (var item in nameMap)
                if (item.Value == name)
                    return item.Key;
            return AuthenticatorAttachment.Unknown;
        }

        /// <summary>
        /// Get name.
        /// </summary>
        /// <param name="attachment">AuthenticatorAttachment.</param>
        /// <returns>name</returns>
        public static string GetName(this AuthenticatorAttachment attachment)
        {
            // The dictionary indexer throws KeyNotFoundException for any enum value missing from
            // nameMap, such as an integer cast to the enum.
            return nameMap[attachment];
        }



    }
}
