/*
 * Converts between WebAuthnClientDataType values and the type strings used in WebAuthn client
 * data, using one table for both directions.
 */
using System.Collections.Generic;

namespace Misaria.Norterel.Fido2.Network
{
    public static class WebAuthnClientDataTypeExt
    {
        private readonly static Dictionary<WebAuthnClientDataType, string> nameMap = new Dictionary<WebAuthnClientDataType, string>() {
            { WebAuthnClientDataType.Unknown,       "Unknown" },
            { WebAuthnClientDataType.Register,      "webauthn.create" },
            { WebAuthnClientDataType.Authenticate,  "webauthn.get" }
        };


        /// <summary>
        /// Returns null for any enum value missing from nameMap, so only the three mapped values
        /// yield a string.
        /// </summary>
        public static string GetStringValue(this WebAuthnClientDataType dataType)
        {
            if (nameMap.ContainsKey(dataType))
            {
                return nameMap[dataType];
            }
            return null;
        }

        /// <summary>
        /// Reverse lookup over the same table, with exact, case-sensitive matching: "webauthn.get"
        /// gives Authenticate. A null, an unlisted string and the literal "Unknown" all end at
        /// Unknown.
        /// </summary>
        public static WebAuthnClientDataType ConvertStringToWebAuthnClientDataType( string name )
        {
            if ( nameMap.ContainsValue( name ) )
            {
                foreach ( var val in nameMap )
                {
                    if ( val.Value == name ) { return val.Key; }
                }
            }
            return WebAuthnClientDataType.Unknown;
        }
    }
}
