/*
 * Wraps the OWIN Base64UrlTextEncoder to turn bytes or UTF-8 text into URL-safe Base64 without
 * padding, and to turn such text back into bytes.
 */
using Microsoft.Owin.Security.DataHandler.Encoder;
using System;
using System.Text;

namespace Misaria.Norterel.Fido2.Utils.Encoding
{
    public static class WebSafeBase64Converter
    {
        private static Base64UrlTextEncoder base64UrlEncoder = new Base64UrlTextEncoder();
        public static string Encode(byte[] bytes)
        {
            // Surrounding whitespace and any trailing '=' padding are removed. This overload does
            // not check for a null array and passes it straight to the encoder.
            return base64UrlEncoder.Encode(bytes).Trim().TrimEnd(new char[] { '=' });
        }

        public static string Encode(string source)
        {
            // The string overloads reject null with ArgumentNullException before any encoding.
            if (source == null) { throw new ArgumentNullException(); }
            return Encode(System.Text.Encoding.UTF8.GetBytes(source));
        }

        public static byte[] Decode(string source)
        {
            if (source == null) { throw new ArgumentNullException(); }

            return base64UrlEncoder.Decode(source);
        }
    }
}
