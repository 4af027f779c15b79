using System;
using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>A skip table: the unit <see cref="Hi"/> places ahead is tested against the characters that may stand there in a match, and where it can't, the search moves on by <see cref="Length"/>. Units outside ASCII answer as <c>wide</c> says.</summary>
internal sealed class Skip
{
    readonly bool[] table;
    readonly bool wide;

    public Skip(int hi, int length, bool[] table, bool wide)
    {
        this.table = table;
        this.wide = wide;
        Hi = hi;
        Length = length;
    }

    internal void WriteTo(RegexImage.Writer w)
    {
        w.Int(Hi);
        w.Int(Length);
        w.Bools(table);
        w.Bool(wide);
    }

    internal static Skip? ReadFrom(ref RegexImage.Reader r)
    {
        int hi = r.Int(), length = r.Int();
        var table = r.Bools();
        bool wide = r.Bool();
        // The table's length is not checked against the units Ahead reads; only negative offsets
        // are rejected.
        if (!r.Ok || hi < 0 || length < 0) { r.Fail(); return null; }
        return new Skip(hi, length, table, wide);
    }

    public int Hi { get; }
    public int Length { get; }

    /// <summary>The first position at or after <paramref name="at"/>, in steps of <see cref="Length"/>, whose tested unit may be part of a match, or where the tested unit would lie past the input.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Ahead<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int at) where TUnit : unmanaged, IEquatable<TUnit> where TEncoding : struct, ITextEncoding<TUnit>
    {
        var codec = default(TEncoding);
        int hi = Hi, step = Length;
        var starts = table;
        // Once the tested unit would be past the input, the position is returned unchecked so the
        // caller can decide there.
        while (at + hi < input.Length)
        {
            int u = codec.Unit(input, at + hi);
            // Units of 128 and up are not looked up; wide stands for them all.
            if (u < 128 ? starts[u] : wide) break;
            at += step;
        }
        return at;
    }
}
