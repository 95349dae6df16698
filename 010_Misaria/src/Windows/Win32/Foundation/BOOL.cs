// Written by hand in the form Microsoft.Windows.CsWin32 generates (the generator is not available here).
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct BOOL : IEquatable<BOOL>
{
    /// <summary>
    /// Holds the Win32 BOOL as a 32-bit int, where any nonzero value means true.
    /// </summary>
    internal readonly int Value;

    internal BOOL(int value) => this.Value = value;

    internal BOOL(bool value) => this.Value = value ? 1 : 0;

    /// <summary>
    /// Tests for nonzero, so BOOL(2) converts to true.
    /// </summary>
    public static implicit operator bool(BOOL value) => value.Value != 0;

    public static implicit operator BOOL(bool value) => new BOOL(value);

    public static explicit operator BOOL(int value) => new BOOL(value);

    /// <summary>
    /// Compares the raw ints, so BOOL(2) and BOOL(1) are unequal even though both convert to true.
    /// </summary>
    public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

    public static bool operator !=(BOOL left, BOOL right) => !(left == right);

    public bool Equals(BOOL other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is BOOL other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString() => this.Value.ToString();
}
