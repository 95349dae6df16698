using Microsoft.Owin.Security.DataHandler.Encoder;
using System;
using System.Text;

namespace Misaria.Norterel.Fido2.Utils.Encoding
{
    public static class WebSafeBase64Converter
    {
        private static Base64UrlTextEncoder base64UrlEncoder = new Base64UrlTextEncoder();
        public static string Encode(byte[] utf8bytes)
        {
            // Padding is stripped; Decode accepts unpadded input, which keeps round trips working.
            return base64UrlEncoder.Encode(utf8bytes).Trim().TrimEnd(new char[] { '=' });
        }

        public static string Encode(string source)
        {
            if (source == null) { throw new ArgumentNullException(); }
            return Encode(System.Text.Encoding.UTF8.GetBytes(source));
        }

        public static byte[] Decode(string source)
        {
            if (source == null) { throw new ArgumentNullException(); }

            // A new encoder is made here while Encode uses the shared static one; both behave the
            // same.
            var base64UrlEncoder = new Base64UrlTextEncoder();
            return base64UrlEncoder.Decode(source);
        }
    }
}
