/*
 * Adapts char spans to the text-encoding contract the matcher uses, where positions and widths
 * count UTF-16 units. Scalar reads join a well-formed high/low surrogate pair into one code point,
 * while unit reads always take a single char; each read has a forward form at pos and a backward
 * form ending at pos. The searches hand off to needles and search sets prepared ahead on Program,
 * CharSet, AlternationSearch and Quick, reinterpreting the chars as ushort where those needles
 * work on 16-bit units. The struct holds no state, so every call depends only on its arguments.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// The UTF-16 code-unit view of an input: the encoding of
/// <see cref="System.String"/> and <see cref="System.ReadOnlySpan{T}"/> of
/// <see cref="char"/>, and what ECMAScript specifies - all positions and
/// widths are code units, astral scalars being surrogate pairs.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public readonly struct Utf16Encoding : ITextEncoding<char>
{
    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Unit(ReadOnlySpan<char> input, int pos) => input[pos];

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Decode(ReadOnlySpan<char> input, int pos, out int width)
    {
        char h = input[pos];
        if (char.IsHighSurrogate(h) && pos + 1 < input.Length && char.IsLowSurrogate(input[pos + 1]))
        {
            width = 2;
            return char.ConvertToUtf32(h, input[pos + 1]);
        }

        width = 1;
        return h;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int DecodeBefore(ReadOnlySpan<char> input, int pos, out int width)
    {
        char l = input[pos - 1];
        // Mirrors Decode with pos as an exclusive end, so pos must be at least 1; the low
        // surrogate pairs only with a high one at pos-2, which needs pos >= 2.
        if (char.IsLowSurrogate(l) && pos >= 2 && char.IsHighSurrogate(input[pos - 2]))
        {
            width = 2;
            return char.ConvertToUtf32(input[pos - 2], l);
        }

        width = 1;
        return l;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int UnitAt(ReadOnlySpan<char> input, int pos, out int width)
    {
        // Unit reads never join surrogates, so even half of a pair is returned alone with width 1.
        width = 1;
        return input[pos];
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int UnitBefore(ReadOnlySpan<char> input, int pos, out int width)
    {
        width = 1;
        // pos is an exclusive end here, so the unit read is the one before it and pos must be at
        // least 1.
        return input[pos - 1];
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsLineTerminatorAt(ReadOnlySpan<char> input, int pos)
    {
        char c = input[pos];
        // LF, CR, LINE SEPARATOR and PARAGRAPH SEPARATOR each fit in one UTF-16 unit, so no
        // decoding is needed.
        return c is '\n' or '\r' or '\u2028' or '\u2029';
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsLineTerminatorBefore(ReadOnlySpan<char> input, int pos)
    {
        char c = input[pos - 1];
        return c is '\n' or '\r' or '\u2028' or '\u2029';
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool LiteralAt(ReadOnlySpan<char> input, int pos, Program program, int lit, out int width)
    {
        string literal = program.Utf16Literals[lit];
        width = literal.Length;
        // The length check comes first so Slice cannot throw near the end of input; width is set
        // to the literal length even when the match fails.
        return input.Length - pos >= literal.Length && input.Slice(pos, literal.Length).SequenceEqual(literal);
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int IndexOfPrefix(ReadOnlySpan<char> input, int from, Program program)
        => program.Utf16PrefixNeedle.IndexOf(MemoryMarshal.Cast<char, ushort>(input), from);

    /// <inheritdoc/>
    public int IndexOfRequired(ReadOnlySpan<char> input, int from, Program program) =>
        from <= input.Length ? program.RequiredUtf16Needle.IndexOf(MemoryMarshal.Cast<char, ushort>(input), from) : -1;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int NextStart(ReadOnlySpan<char> input, int pos) => pos + 1;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int AdvanceUnit(ReadOnlySpan<char> input, int pos) => pos + 1;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SearchValues<char> Members(CharSet set) => set.MemberChars;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SearchValues<char> NonMembers(CharSet set) => set.NonMemberChars;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public char AsciiUnit(int c) => (char)c;

    /// <inheritdoc/>
    public int IndexOfCandidate(ReadOnlySpan<char> input, int from, CharSet set, bool small)
    {
        // Small sets scan for all their chars directly; otherwise a set with non-ASCII members
        // looks for the first char not in its non-member set, and an ASCII-only set scans for its
        // members.
        int i = small
            ? input[from..].IndexOfAny(set.AllChars)
            : set.HasNonAscii
                ? input[from..].IndexOfAnyExcept(set.NonMemberChars)
                : input[from..].IndexOfAny(set.MemberChars);
        // The hit is relative to the slice, so it is rebased: from 5 and a slice hit at 2 give 7.
        return i >= 0 ? from + i : -1;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int AlignStart(ReadOnlySpan<char> input, int pos, bool units) =>
        // `pos` landing between a high/low pair is only real in unit semantics.
        !units && pos > 0 && pos < input.Length && char.IsLowSurrogate(input[pos]) && char.IsHighSurrogate(input[pos - 1])
            ? pos + 1
            : pos;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int IndexOfCasePrefix(ReadOnlySpan<char> input, int from, Program program) =>
        program.CaseNeedleUtf16.IndexOf(MemoryMarshal.Cast<char, ushort>(input), from);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HasCaseNeedle(Program program) => program.CaseNeedleUtf16 is not null;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int CaseLength(Program program) => program.CaseNeedleUtf16!.Length;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int CaseWindow(Program program) => program.CaseWindowUtf16;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HasCaseExtras(Program program) => program.CaseExtrasUtf16 is not null;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int IndexOfCaseExtra(ReadOnlySpan<char> input, int from, int limit, Program program) =>
        program.CaseExtrasUtf16!.IndexOf(MemoryMarshal.Cast<char, ushort>(input[..limit]), from);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int LastAllowed(ReadOnlySpan<char> input, int from, int to, ref Quick quick) =>
        input[from..to].LastIndexOfAny(quick.AllowedChars) is >= 0 and var i ? from + i : -1;

    /// <inheritdoc cref="IndexOfPrefix"/>
    public int IndexOfAfterLoop(ReadOnlySpan<char> input, int from, Program program) =>
        from <= input.Length
            ? program.AfterLoopUtf16Needle.IndexOf(MemoryMarshal.Cast<char, ushort>(input), from)
            : -1;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int RequiredOffset(Program program) => program.RequiredOffset;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int PrefixLength(Program program) => program.Utf16Prefix.Length;

    /// <inheritdoc/>
    public int IndexOfAnyNeedle(ReadOnlySpan<char> input, int from, Program program)
        => program.PairMultiUtf16 is { } multi
            ? multi.IndexOf(MemoryMarshal.Cast<char, ushort>(input), from)
            : -2;

    /// <inheritdoc/>
    public int IndexOfAlternation(ReadOnlySpan<char> input, int from, AlternationSearch alternation) =>
        IndexOfAlternation(input, from, alternation, out _);

    /// <inheritdoc/>
    public int IndexOfAlternation(
        ReadOnlySpan<char> input, int from, AlternationSearch alternation, out int length)
    {
        // A string-set search does not report which alternative matched, so length is -1 here,
        // unlike the needle searches below.
        if (alternation.Strings is { } strings)
        {
            length = -1;
            int i = input[from..].IndexOfAny(strings);
            return i >= 0 ? from + i : -1;
        }

        // The TeddyUtf16 searcher is used when present, else MultiUtf16; both return the match
        // length through the out parameter.
        if (alternation.TeddyUtf16 is { } teddy)
        {
            return teddy.IndexOf(MemoryMarshal.Cast<char, ushort>(input), from, out length);
        }

        return alternation.MultiUtf16.IndexOf(MemoryMarshal.Cast<char, ushort>(input), from, out length);
    }

    /// <inheritdoc/>
    public int AlternativeAt(
        ReadOnlySpan<char> input, int pos, AlternationSearch alternation, bool units)
    {
        // When Forms exist but the UTF-16 needles do not fully describe them, matching falls back
        // to Matcher.FormsAt.
        if (alternation.Forms is { } forms && !alternation.NeedlesCompleteUtf16)
        {
            return Matcher.FormsAt<char, Utf16Encoding>(forms, input, pos, units);
        }

        if (alternation.Forms is not null)
        {
            ReadOnlySpan<ushort> units16 = MemoryMarshal.Cast<char, ushort>(input);
            // The first needle that fits before the end and verifies at pos wins, so the order of
            // NeedlesUtf16 decides which length is returned.
            foreach (var needle in alternation.NeedlesUtf16)
            {
                if (units16.Length - pos >= needle.Length && needle.Verify(units16, pos))
                {
                    return needle.Length;
                }
            }

            return -1;
        }

        ReadOnlySpan<char> window = input[pos..];
        // Without Forms, each plain literal is compared as a prefix of the rest of input; the
        // first one listed wins and -1 means none matches at pos.
        foreach (string literal in alternation.Literals)
        {
            if (window.StartsWith(literal))
            {
                return literal.Length;
            }
        }

        return -1;
    }

    /// <inheritdoc/>
    public bool HasAlternativeExtras(AlternationSearch alternation) => alternation.ExtrasUtf16 is not null;

    /// <inheritdoc/>
    public int IndexOfAlternativeExtra(
        ReadOnlySpan<char> input, int from, int limit, AlternationSearch alternation) =>
        alternation.ExtrasUtf16!.IndexOf(MemoryMarshal.Cast<char, ushort>(input[..limit]), from);

    /// <inheritdoc/>
    public int AlternativeWindow(AlternationSearch alternation) => alternation.WindowUtf16;

    /// <inheritdoc/>
    public int WalkBack(ReadOnlySpan<char> input, int from, int count, int floor, bool units)
    {
        int p = from;
        // The fast path applies only in code-point mode and only when stepping back count units
        // stays at or above floor.
        if (!units && from - count >= floor)
        {
            // Fast walk: sound only over a surrogate-free window, where every
            // code point is a single unit.
            if (input.Slice(from - count, count).IndexOfAnyInRange((char)0xD800, (char)0xDFFF) < 0)
            {
                // With no surrogate in the window every code point is one unit, so from 10 and
                // count 3 return 7.
                return p - count;
            }
        }

        for (int i = 0; i < count; i++)
        {
            // Reaching floor before all count steps are taken means the walk cannot complete, so
            // -1 is returned.
            if (p <= floor)
            {
                return -1;
            }

            if (units)
            {
                // In unit mode each step is exactly one char, even across half of a pair.
                p--;
            }
            else
            {
                // DecodeBefore steps back 2 over a well-formed pair and 1 otherwise, so a lone
                // surrogate counts as one code point.
                DecodeBefore(input, p, out int width);
                p -= width;
            }
        }

        // A step of width 2 can move p below floor on the final iteration, which this check
        // rejects.
        return p >= floor ? p : -1;
    }
}
