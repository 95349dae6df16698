// Written by hand in the form Microsoft.Windows.CsWin32 generates (the generator is not available here).
using System;
using System.Diagnostics;
using System.Globalization;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HRESULT : IEquatable<HRESULT>
{
    /// <summary>
    /// The status code as a signed int, so the top (severity) bit makes failures negative.
    /// </summary>
    internal readonly int Value;

    internal HRESULT(int value) => this.Value = value;

    public static implicit operator int(HRESULT value) => value.Value;

    public static explicit operator HRESULT(int value) => new HRESULT(value);

    public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

    public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

    public bool Equals(HRESULT other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HRESULT other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    /// <summary>
    /// Non-negative values count as success, so S_FALSE (1) succeeds as well as S_OK (0).
    /// </summary>
    internal bool Succeeded => this.Value >= 0;

    internal bool Failed => this.Value < 0;

    /// <summary>
    /// X8 on a negative int prints its two's-complement bits, so -2147024891 shows as 0x80070005.
    /// </summary>
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", this.Value);
}
