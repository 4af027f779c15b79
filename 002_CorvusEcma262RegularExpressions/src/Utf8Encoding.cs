using System;
using System.Buffers;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// The UTF-8 code-unit view of an input: eight-bit code units, with scalar
/// values encoded per RFC 3629.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public readonly struct Utf8Encoding : ITextEncoding<byte>
{
    /// <summary>The code point for a decode failure: an invalid byte sequence.</summary>
    public const int RuneError = 65533;

    /// <summary>Whether the unit is in the <c>\w</c> set <c>[A-Za-z0-9_]</c>, which bytes 0x80+ never are.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsWordUnit(int b)
    {
        // Folding with 0x20 maps 'A'-'Z' onto 'a'-'z', so one unsigned range test covers both
        // cases; digits and '_' are tested on their own.
        return (uint)(b - '0') <= 9 || (uint)((b | 0x20) - 'a') <= 25 || b == '_';
    }

    /// <summary>Decodes the scalar at <paramref name="p"/>'s start: its code point, or <see cref="RuneError"/> and width one on invalid UTF-8.</summary>
    public static int DecodeRune(ReadOnlySpan<byte> p, out int width)
    {
        // An empty span gives width zero, not one, so a caller that advances by width on an empty
        // span stays where it is.
        if (p.Length == 0)
        {
            width = 0;
            return RuneError;
        }

        int b0 = p[0];
        if (b0 < 0x80)
        {
            width = 1;
            return b0;
        }

        // RFC 3629: excludes overlongs (0xC0-0xC1), surrogates and code points past U+10FFFF.
        if (b0 is >= 0xC2 and <= 0xDF)
        {
            // Only the continuation byte is checked here; the 0xC2 floor on the lead already rules
            // out the overlong two-byte forms.
            if (p.Length >= 2 && IsContinuation(p[1]))
            {
                width = 2;
                return (b0 & 0x1F) << 6 | (p[1] & 0x3F);
            }
        }
        else if (b0 is >= 0xE0 and <= 0xEF)
        {
            // The second byte is range-checked below instead of with IsContinuation, because its
            // limits depend on the lead byte.
            if (p.Length >= 3 && IsContinuation(p[2]))
            {
                // 0xE0 needs a second byte of at least 0xA0 to reject overlongs, and 0xED caps it
                // at 0x9F to reject the surrogates U+D800-U+DFFF.
                int min = b0 == 0xE0 ? 0xA0 : 0x80;
                int max = b0 == 0xED ? 0x9F : 0xBF;
                if (p[1] >= min && p[1] <= max)
                {
                    width = 3;
                    return (b0 & 0xF) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F);
                }
            }
        }
        else if (b0 is >= 0xF0 and <= 0xF4)
        {
            if (p.Length >= 4 && IsContinuation(p[2]) && IsContinuation(p[3]))
            {
                // 0xF0 needs at least 0x90 to reject overlongs, and 0xF4 caps it at 0x8F so
                // nothing past U+10FFFF decodes.
                int min = b0 == 0xF0 ? 0x90 : 0x80;
                int max = b0 == 0xF4 ? 0x8F : 0xBF;
                if (p[1] >= min && p[1] <= max)
                {
                    width = 4;
                    return (b0 & 0x7) << 18 | (p[1] & 0x3F) << 12 | (p[2] & 0x3F) << 6 | (p[3] & 0x3F);
                }
            }
        }

        // Every malformed or truncated sequence consumes exactly one byte, so a forward scan
        // always makes progress and resyncs on the next byte.
        width = 1;
        return RuneError;
    }

    /// <summary>Decodes the scalar ending at <paramref name="p"/>'s end: its code point, or <see cref="RuneError"/> and width one on invalid UTF-8.</summary>
    public static int DecodeLastRune(ReadOnlySpan<byte> p, out int width)
    {
        int n = p.Length;
        if (n == 0)
        {
            width = 0;
            return RuneError;
        }

        int last = p[n - 1];
        if (last < 0x80)
        {
            width = 1;
            return last;
        }

        // Back up over at most three trailing continuation bytes to the lead.
        int start = Math.Max(0, n - 4);
        // The loop stops either at the first non-continuation byte or at start, which is n - 4, so
        // a valid lead byte is at most three bytes back.
        int i = n - 1;
        while (i > start)
        {
            i--;
            if (!IsContinuation(p[i]))
            {
                break;
            }
        }

        int rune = DecodeRune(p[i..], out int size);
        // The sequence found must end exactly at n. Stray continuation bytes after a complete
        // scalar, such as C3 A9 80, fail this check and give a one-byte RuneError.
        if (i + size != n)
        {
            width = 1;
            return RuneError;
        }

        width = size;
        return rune;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Unit(ReadOnlySpan<byte> input, int pos) => input[pos];

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Decode(ReadOnlySpan<byte> input, int pos, out int width) => DecodeRune(input[pos..], out width);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int DecodeBefore(ReadOnlySpan<byte> input, int pos, out int width) =>
        DecodeLastRune(input[..pos], out width);

    /// <inheritdoc/>
    public int UnitAt(ReadOnlySpan<byte> input, int pos, out int width)
    {
        int b0 = input[pos];
        // A four-byte scalar is two UTF-16 units. Its lead byte stands for the high surrogate, and
        // the pair's width of 2 bytes stops at the third byte, where the low half begins.
        if (b0 >= 0xF0)
        {
            int c = DecodeRune(input[pos..], out int size);
            if (size == 4)
            {
                width = 2;
                return HighSurrogate(c);
            }

            width = 1;
            return RuneError;
        }

        // The third byte of a four-byte scalar starts its low surrogate.
        if (b0 is >= 0x80 and < 0xC0 && pos >= 2 && input[pos - 2] >= 0xF0)
        {
            // The scalar is re-decoded from its lead byte two back, so a position in the middle of
            // the scalar still yields its low surrogate.
            int c = DecodeRune(input[(pos - 2)..], out int size);
            if (size == 4)
            {
                width = 2;
                return LowSurrogate(c);
            }
        }

        // Scalars of one to three bytes are one UTF-16 unit each, so unit and code point give the
        // same answer here.
        return DecodeRune(input[pos..], out width);
    }

    /// <inheritdoc/>
    public int UnitBefore(ReadOnlySpan<byte> input, int pos, out int width)
    {
        // When pos is just past a four-byte scalar, the unit before it is the low half, which
        // covers its last two bytes.
        int c = DecodeLastRune(input[..pos], out int size);
        if (size == 4)
        {
            width = 2;
            return LowSurrogate(c);
        }

        // Between the two surrogate halves of a four-byte scalar: the high one precedes.
        if (size == 1 && c == RuneError && pos >= 2 && input.Length - pos >= 2 && input[pos - 2] >= 0xF0)
        {
            int hc = DecodeRune(input[(pos - 2)..], out int hs);
            if (hs == 4)
            {
                width = 2;
                return HighSurrogate(hc);
            }
        }

        width = size;
        return c;
    }

    /// <inheritdoc/>
    public bool IsLineTerminatorAt(ReadOnlySpan<byte> input, int pos)
    {
        int b0 = input[pos];
        if (b0 is 0x0A or 0x0D)
        {
            return true;
        }

        // U+2028 and U+2029 encode as E2 80 A8 and E2 80 A9. These are the only multibyte
        // ECMAScript line terminators, so ASCII input needs only the first test.
        return b0 == 0xE2 && pos + 2 < input.Length && input[pos + 1] == 0x80
            && input[pos + 2] is 0xA8 or 0xA9;
    }

    /// <inheritdoc/>
    public bool IsLineTerminatorBefore(ReadOnlySpan<byte> input, int pos)
    {
        int last = input[pos - 1];
        if (last is 0x0A or 0x0D)
        {
            return true;
        }

        // pos must be past the first byte (pos >= 1). A bare trailing A8 or A9 byte counts only
        // when E2 80 comes before it.
        return last is 0xA8 or 0xA9 && pos >= 3 && input[pos - 3] == 0xE2 && input[pos - 2] == 0x80;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool LiteralAt(ReadOnlySpan<byte> input, int pos, Program program, int lit, out int width)
    {
        byte[] literal = program.Utf8Literals[lit];
        width = literal.Length;
        // The length check comes first because Slice would throw when the literal runs past the
        // end of the input.
        return input.Length - pos >= literal.Length && input.Slice(pos, literal.Length).SequenceEqual(literal);
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int IndexOfPrefix(ReadOnlySpan<byte> input, int from, Program program)
        => program.Utf8PrefixNeedle.IndexOf(input, from);

    /// <inheritdoc/>
    public int IndexOfRequired(ReadOnlySpan<byte> input, int from, Program program) =>
        from <= input.Length ? program.RequiredUtf8Needle.IndexOf(input, from) : -1;

    /// <inheritdoc/>
    public int NextStart(ReadOnlySpan<byte> input, int pos)
    {
        // This always moves at least one byte, then skips continuation bytes. Stray continuations
        // are absorbed too, so every returned start is a lead byte or the end of the input.
        do
        {
            pos++;
        }
        while (pos < input.Length && IsContinuation(input[pos]));

        return pos;
    }

    /// <inheritdoc/>
    public int AdvanceUnit(ReadOnlySpan<byte> input, int pos)
    {
        int b0 = input[pos];
        if (b0 >= 0xF0)
        {
            DecodeRune(input[pos..], out int size);
            // An invalid F0+ byte moves one byte. A valid four-byte scalar moves two bytes, to its
            // third byte, where the low-surrogate unit begins, matching UnitAt.
            return pos + (size == 4 ? 2 : 1);
        }

        if (b0 is >= 0x80 and < 0xC0 && pos >= 2 && input[pos - 2] >= 0xF0)
        {
            DecodeRune(input[(pos - 2)..], out int size);
            if (size == 4)
            {
                return pos + 2;
            }
        }

        DecodeRune(input[pos..], out int width);
        return pos + width;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SearchValues<byte> Members(CharSet set) => set.MemberBytes;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SearchValues<byte> NonMembers(CharSet set) => set.NonMemberBytes;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte AsciiUnit(int c) => (byte)c;

    /// <inheritdoc/>
    public int IndexOfCandidate(ReadOnlySpan<byte> input, int from, CharSet set, bool small)
    {
        if (!small)
        {
            // A set with non-ASCII members can't list every byte that starts a member. Finding the
            // first byte that is not a non-member gives a superset of the candidates, which the
            // caller then checks.
            int i = set.HasNonAscii
                ? input[from..].IndexOfAnyExcept(set.NonMemberBytes)
                : input[from..].IndexOfAny(set.MemberBytes);
            return i < 0 ? -1 : from + i;
        }

        // A small set scans for the lead bytes of its members.
        if (!set.ScansByTrailByte)
        {
            int lead = input[from..].IndexOfAny(set.LeadBytes);
            return lead < 0 ? -1 : from + lead;
        }

        // Otherwise scan for the bytes that end a member's encoding and back up
        // to the start of the scalar they end; a lone continuation byte inside
        // another scalar is skipped.
        int start = from;
        while (true)
        {
            int trail = input[start..].IndexOfAny(set.TrailBytes);
            if (trail < 0)
            {
                return -1;
            }

            int end = start + trail + 1; // Exclusive end of the scalar the hit ends.
            DecodeLastRune(input[..end], out int width);
            // The hit byte is a continuation with no valid lead before it, yet AlignStart says it
            // is inside a valid scalar. So the trail byte belongs to some other scalar and is not
            // a member's end.
            if (width == 1 && IsContinuation(input[end - 1]) && AlignStart(input, end - 1, units: false) != end - 1)
            {
                start = end; // Inside another scalar: resume past it.
                continue;
            }

            // A valid scalar that ends at the hit starts width bytes back. A stray byte gives
            // width 1, which makes it its own candidate.
            int pos = end - width;
            if (pos >= from)
            {
                return pos;
            }

            // Moving past the hit rather than to it ensures the loop always ends.
            start = end; // The scalar starts before from: resume past it.
        }
    }

    /// <inheritdoc/>
    public int AlignStart(ReadOnlySpan<byte> input, int pos, bool units)
    {
        if (pos >= input.Length || !IsContinuation(input[pos]))
        {
            return pos;
        }

        int lead = pos - 1;
        // This looks back at most three bytes, since pos - lead < 4, for the lead byte of the
        // scalar that pos might sit inside.
        while (lead >= 0 && pos - lead < 4 && IsContinuation(input[lead]))
        {
            lead--;
        }

        if (lead < 0 || IsContinuation(input[lead]))
        {
            return pos;
        }

        DecodeRune(input[lead..], out int width);
        if (lead + width <= pos)
        {
            return pos; // This lead's scalar ended before `pos`.
        }

        if (units && width == 4)
        {
            // In unit mode a four-byte scalar has an inner boundary at lead + 2, the start of its
            // low surrogate. Positions at lead + 1 or lead + 2 round to it, and lead + 3 rounds to
            // the end.
            return pos > lead + 2 ? lead + 4 : lead + 2;
        }

        return lead + width;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int LastAllowed(ReadOnlySpan<byte> input, int from, int to, ref Quick quick) =>
        input[from..to].LastIndexOfAny(quick.AllowedBytes) is >= 0 and var i ? from + i : -1;

    /// <inheritdoc cref="IndexOfPrefix"/>
    public int IndexOfAfterLoop(ReadOnlySpan<byte> input, int from, Program program) =>
        from <= input.Length ? program.AfterLoopUtf8Needle.IndexOf(input, from) : -1;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int RequiredOffset(Program program) => program.RequiredOffsetUtf8;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int PrefixLength(Program program) => program.Utf8Prefix.Length;

    /// <inheritdoc/>
    public int IndexOfAnyNeedle(ReadOnlySpan<byte> input, int from, Program program)
        => program.PairMultiUtf8 is { } multi ? multi.IndexOf(input, from) : -2;

    /// <inheritdoc/>
    public int IndexOfAlternation(ReadOnlySpan<byte> input, int from, AlternationSearch alternation) =>
        IndexOfAlternation(input, from, alternation, out _);

    /// <inheritdoc/>
    public int IndexOfAlternation(
        ReadOnlySpan<byte> input, int from, AlternationSearch alternation, out int length) =>
        alternation.TeddyUtf8 is { } teddy
            ? teddy.IndexOf(input, from, out length)
            : alternation.MultiUtf8.IndexOf(input, from, out length);

    /// <inheritdoc/>
    public int AlternativeAt(
        ReadOnlySpan<byte> input, int pos, AlternationSearch alternation, bool units)
    {
        if (alternation.Forms is { } forms)
        {
            return Matcher.FormsAt<byte, Utf8Encoding>(forms, input, pos, units);
        }

        ReadOnlySpan<byte> window = input[pos..];
        foreach (var literal in alternation.LiteralsUtf8)
        {
            if (window.StartsWith(literal))
            {
                return literal.Length;
            }
        }

        return -1;
    }

    /// <inheritdoc/>
    public bool HasAlternativeExtras(AlternationSearch alternation) => alternation.ExtrasUtf8 is not null;

    /// <inheritdoc/>
    public int IndexOfAlternativeExtra(
        ReadOnlySpan<byte> input, int from, int limit, AlternationSearch alternation) =>
        alternation.ExtrasUtf8.IndexOf(input[..limit], from);

    /// <inheritdoc/>
    public int AlternativeWindow(AlternationSearch alternation) => alternation.WindowUtf8;

    /// <inheritdoc/>
    /// <remarks>
    /// Fast path: on a pure-ASCII byte window (no byte >= 0x80) every entry -
    /// unit or code point - is one byte, so walking is just subtraction.
    /// </remarks>
    public int WalkBack(ReadOnlySpan<byte> input, int from, int count, int floor, bool units)
    {
        if (from - count >= floor)
        {
            // With no byte of 0x80 or more, each unit and each code point is one byte wide, so the
            // walk is a single subtraction.
            if (!input.Slice(from - count, count).ContainsAnyInRange((byte)0x80, (byte)0xFF))
            {
                return from - count;
            }
        }

        int p = from;
        for (int i = 0; i < count; i++)
        {
            // Reaching the floor before all count steps are taken means the walk would cross it,
            // so the result is -1.
            if (p <= floor)
            {
                return -1;
            }

            int width;
            if (units)
            {
                UnitBefore(input, p, out width);
            }
            else
            {
                DecodeLastRune(input[..p], out width);
            }

            p -= width;
        }

        // A multibyte step can jump below the floor, so the final position is checked again.
        return p >= floor ? p : -1;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int IndexOfCasePrefix(ReadOnlySpan<byte> input, int from, Program program) =>
        program.CaseNeedleUtf8.IndexOf(input, from);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HasCaseNeedle(Program program) => program.CaseNeedleUtf8 is not null;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int CaseLength(Program program) => program.CaseNeedleUtf8!.Length;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int CaseWindow(Program program) => program.CaseWindowUtf8;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HasCaseExtras(Program program) => program.CaseExtrasUtf8 is not null;

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int IndexOfCaseExtra(ReadOnlySpan<byte> input, int from, int limit, Program program) =>
        program.CaseExtrasUtf8!.IndexOf(input[..limit], from);

    /// <summary>Whether the unit value is a UTF-8 continuation byte (<c>10xxxxxx</c>).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsContinuation(int b) => (b & 0xC0) == 0x80;

    /// <summary>The high surrogate of the UTF-16 pair for code point <paramref name="c"/>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int HighSurrogate(int c) => 0xD800 + ((c - 0x10000) >> 10);

    /// <summary>The low surrogate of the UTF-16 pair for code point <paramref name="c"/>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int LowSurrogate(int c) => 0xDC00 + ((c - 0x10000) & 0x3FF);
}
