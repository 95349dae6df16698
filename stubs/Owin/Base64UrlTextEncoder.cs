// Stands in for Microsoft.Owin.Security.DataHandler.Encoder.Base64UrlTextEncoder (Microsoft.Owin.Security, Katana),
// which is not served here. Only the members WebSafeBase64Converter calls: base64url without padding.
using System;

namespace Microsoft.Owin.Security.DataHandler.Encoder
{
    public class Base64UrlTextEncoder
    {
        public string Encode(byte[] data)
        {
            if (data == null) { throw new ArgumentNullException(nameof(data)); }
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public byte[] Decode(string text)
        {
            if (text == null) { throw new ArgumentNullException(nameof(text)); }
            var s = text.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
