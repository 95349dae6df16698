// Written by hand in the form Microsoft.Windows.CsWin32 generates (the generator is not available here).
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HANDLE : IEquatable<HANDLE>
{
    /// <summary>
    /// The raw handle value; zero is the only value that counts as null.
    /// </summary>
    internal readonly IntPtr Value;

    internal HANDLE(IntPtr value) => this.Value = value;

    internal static HANDLE Null => default;

    /// <summary>
    /// Checks only for zero, so a handle value of -1 is not null here.
    /// </summary>
    internal bool IsNull => Value == default;

    /// <summary>
    /// Converting to IntPtr is implicit, but converting from IntPtr is explicit, so a raw pointer
    /// becomes a HANDLE only by a deliberate cast.
    /// </summary>
    public static implicit operator IntPtr(HANDLE value) => value.Value;

    public static explicit operator HANDLE(IntPtr value) => new HANDLE(value);

    public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

    public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

    public bool Equals(HANDLE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HANDLE other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Uses ToInt64 so the same hex form appears on 32-bit and 64-bit processes; 255 prints as
    /// 0xff.
    /// </summary>
    public override string ToString() => $"0x{this.Value.ToInt64():x}";
}
