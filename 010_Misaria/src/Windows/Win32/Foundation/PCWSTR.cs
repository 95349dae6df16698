/*
 * Wraps a raw pointer to a null-terminated UTF-16 string. It finds the length by scanning for the
 * terminator and exposes the text either as a new string or as a span over the same memory.
 */
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{DebuggerDisplay}")]
internal unsafe readonly struct PCWSTR : IEquatable<PCWSTR>
{
    internal PCWSTR(char* value)
    {
        Value = value;
    }

    internal readonly char* Value;

    public static explicit operator char*(PCWSTR value) => value.Value;

    public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

    /// <summary>
    /// Compares pointer addresses, so two buffers that hold the same text are not equal.
    /// </summary>
    public bool Equals(PCWSTR other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is PCWSTR other && Equals(other);

    public override int GetHashCode() => (int)Value;

    internal int Length
    {
        get
        {
            if (Value is null)
                return 0;

            char* p = Value;
            while (*p != '\0')
                p++;

            // The checked cast throws OverflowException instead of wrapping if the scanned count
            // exceeds int.MaxValue.
            return checked((int)(p - Value));
        }
    }

    public override string? ToString() => Value is null ? default : new string(Value);

    internal ReadOnlySpan<char> AsSpan() =>
        Value is null
            ? default
            : new ReadOnlySpan<char>(Value, Length);

    private string? DebuggerDisplay => ToString();
}
