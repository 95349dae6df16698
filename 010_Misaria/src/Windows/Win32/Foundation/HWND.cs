// Written by hand in the form Microsoft.Windows.CsWin32 generates (the generator is not available here).
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HWND : IEquatable<HWND>
{
    /// <summary>
    /// The raw window handle; HWND.Null and default are both zero.
    /// </summary>
    internal readonly IntPtr Value;

    internal HWND(IntPtr value) => this.Value = value;

    internal static HWND Null => default;

    /// <summary>
    /// True only for a zero handle; it does not check that the window exists.
    /// </summary>
    internal bool IsNull => Value == default;

    /// <summary>
    /// Converting to IntPtr is implicit, and converting back needs the explicit cast or the
    /// constructor.
    /// </summary>
    public static implicit operator IntPtr(HWND value) => value.Value;

    public static explicit operator HWND(IntPtr value) => new HWND(value);

    public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

    public static bool operator !=(HWND left, HWND right) => !(left == right);

    public bool Equals(HWND other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HWND other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Prints the handle in lowercase hex through ToInt64, so 4660 prints as 0x1234.
    /// </summary>
    public override string ToString() => $"0x{this.Value.ToInt64():x}";
}
