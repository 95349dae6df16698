using System;
using System.Runtime.InteropServices;

namespace Misaria.NorteRel.Common.Kerberos
{
    /// <summary>
    /// UNICODE_STRING.
    /// </summary>
    [ComConversionLoss]
    public struct UnicodeString : IDisposable
    {
        /// <summary>Length in bytes.</summary>
        public ushort Length;

        /// <summary>MaximumLength in bytes.</summary>
        public ushort MaximumLength;

        /// <summary>buffer.</summary>
        public IntPtr buffer;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="str">str.</param>
        public UnicodeString(string str)
        {
            // Length counts bytes without the terminator, and MaximumLength adds the two-byte
            // null: "bob" gives 6 and 8. The casts are unchecked, so strings of 32767 characters
            // or more wrap.
            Length = (ushort)(str.Length * 2);
            MaximumLength = (ushort)(Length + 2);
            buffer = Marshal.StringToHGlobalUni(str);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            // A struct copy keeps the old pointer, so dispose only one copy. Zeroing makes a
            // second Dispose on this copy free nothing.
            Marshal.FreeHGlobal(buffer);
            buffer = IntPtr.Zero;
        }

        /// <summary>
        /// ToString.
        /// </summary>
        /// <returns>string.</returns>
        public override string ToString()
        {
            return Marshal.PtrToStringUni(buffer);
        }
    }
}
