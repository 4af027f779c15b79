using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>A character class at runtime: sorted disjoint inclusive ranges, with the ASCII range precomputed as a bitmask and other code points found by binary search.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class CharSet
{
    readonly int[] ranges;
    readonly ulong ascii0, ascii1;
    readonly int coversAbove128To;
    SearchValues<byte>? memberBytes, nonMemberBytes;
    SearchValues<char>? memberChars, nonMemberChars;
    SearchValues<byte>? leadBytes, trailBytes;
    SearchValues<char>? allChars;

    /// <summary>The most members a class may have to count as small.</summary>
    public const int SmallSet = 512;

    public CharSet(int[] ranges)
    {
        this.ranges = ranges;
        for (int i = 0; i < ranges.Length; i += 2)
        {
            var lo = ranges[i];
            // Ranges are sorted, so once one starts at 128 or more none has ASCII members left.
            if (lo >= 128) break;
            // A range crossing 127 only adds its ASCII part to the masks.
            for (int j = lo, k = System.Math.Min(ranges[i + 1], 127); j <= k; j++)
            {
                if (j < 64) ascii0 |= 1UL << j;
                else ascii1 |= 1UL << (j - 64);
            }
        }

        coversAbove128To = -1;
        for (int i = 0; i < ranges.Length; i += 2)
        {
            // A range starting at or below 128 and reaching it holds 128; ranges are disjoint, so
            // the first one found is the only one.
            if (ranges[i] <= 128 && ranges[i + 1] >= 128) { coversAbove128To = ranges[i + 1]; break; }
        }
    }

    public int[] Ranges => ranges;
    public ulong Ascii0 => ascii0;
    public ulong Ascii1 => ascii1;

    /// <summary>True if this character class cannot match anything.</summary>
    public bool IsEmpty => ranges.Length == 0;
    /// <summary>
    /// Sorted ranges mean only the last upper bound has to be tested.
    /// </summary>
    public bool HasNonAscii => ranges.Length != 0 && ranges[ranges.Length - 1] >= 128;

    public long Count
    {
        get
        {
            long n = 0;
            // Sums in long because the full code space can exceed the span of any one range's int
            // difference after many ranges.
            for (int i = 0; i < ranges.Length; i += 2) n += ranges[i + 1] - ranges[i] + 1;
            return n;
        }
    }

    /// <summary>Whether two sets have a code point in common, by merging their ranges.</summary>
    public bool Intersects(CharSet other)
    {
        var a = ranges;
        var b = other.ranges;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // Each side advances past whichever range ends before the other starts; any overlap
            // left is a shared code point.
            if (a[i + 1] < b[j]) i += 2;
            else if (b[j + 1] < a[i]) j += 2;
            else return true;
        }

        return false;
    }

    /// <summary>Whether the class has at most <see cref="SmallSet"/> members.</summary>
    public bool IsSmall
    {
        get
        {
            long n = 0;
            for (int i = 0; i < ranges.Length; i += 2)
            {
                n += ranges[i + 1] - ranges[i] + 1;
                // Stops as soon as the count passes SmallSet instead of summing every range.
                if (n > SmallSet) return false;
            }

            return true;
        }
    }

    /// <summary>The upper bound of the range holding 128, or −1 where no range does.</summary>
    public int CoversAbove128To => coversAbove128To;

    /// <summary>Whether the class holds every code point from 128 up to the coding's largest value: 0xFFFF for units, 0x10FFFF otherwise.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HoldsAllNonAscii(bool units) => coversAbove128To >= (units ? 0xFFFF : EcmaRegexUnicode.Max);

    /// <summary>Whether this class is exactly everything but the line terminators: \n, \r, LINE SEPARATOR and PARAGRAPH SEPARATOR.</summary>
    public bool IsLineRest => ranges.Length == 8
        && ranges[0] == 0x0 && ranges[1] == 0x9
        && ranges[2] == 0xB && ranges[3] == 0xC
        && ranges[4] == 0xE && ranges[5] == 0x2027
        && ranges[6] == 0x202A
        && (ranges[7] == 0xFFFF || ranges[7] == EcmaRegexUnicode.Max);

    public SearchValues<byte> MemberBytes => memberBytes ??= SearchValues.Create(AsciiUnits<byte>(members: true));
    public SearchValues<byte> NonMemberBytes => nonMemberBytes ??= SearchValues.Create(AsciiUnits<byte>(members: false));
    public SearchValues<char> MemberChars => memberChars ??= SearchValues.Create(AsciiUnits<char>(members: true));
    public SearchValues<char> NonMemberChars => nonMemberChars ??= SearchValues.Create(AsciiUnits<char>(members: false));

    /// <summary>Whether a UTF-8 scan may align to the last byte of a member: the class holds neither U+FFFD nor any surrogate.</summary>
    public bool ScansByTrailByte => !Contains(Utf8Encoding.RuneError) && !IntersectsSurrogates();

    /// <summary>The bytes that may end a member's UTF-8 encoding: ASCII members themselves, and the continuation byte carrying the low six bits of the others.</summary>
    public SearchValues<byte> TrailBytes
    {
        get
        {
            if (trailBytes == null)
            {
                var set = new bool[256];
                for (int i = 0; i < ranges.Length; i += 2)
                    for (int r = ranges[i]; r <= ranges[i + 1]; r++)
                        set[r < 128 ? r : 0x80 | (r & 0x3F)] = true;
                var bytes = new List<byte>();
                for (int b = 0; b < 256; b++) if (set[b]) bytes.Add((byte)b);
                trailBytes = SearchValues.Create(bytes.ToArray());
            }

            return trailBytes;
        }
    }

    /// <summary>The bytes that may begin a member's UTF-8 encoding. A high surrogate maps to the four-byte leads, a low surrogate to the continuation bytes, and U+FFFD to every byte from 0x80 up.</summary>
    public SearchValues<byte> LeadBytes
    {
        get
        {
            if (leadBytes == null)
            {
                var set = new bool[256];
                for (int i = 0; i < ranges.Length; i += 2)
                    for (int r = ranges[i]; r <= ranges[i + 1]; r++)
                    {
                        if (r >= 0xD800 && r <= 0xDBFF) for (int b = 0xF0; b <= 0xF4; b++) set[b] = true;
                        else if (r >= 0xDC00 && r <= 0xDFFF) for (int b = 0x80; b < 0xC0; b++) set[b] = true;
                        else
                        {
                            // The lead byte carries the top bits: U+00E9 gives 0xC3 and U+20AC
                            // gives 0xE2.
                            int w = r < 0x80 ? r : r < 0x800 ? 0xC0 | (r >> 6) : r < 0x10000 ? 0xE0 | (r >> 12) : 0xF0 | (r >> 18);
                            set[w] = true;
                        }
                    }

                // U+FFFD stands for malformed bytes, which can begin at any byte from 0x80 up.
                if (Contains(Utf8Encoding.RuneError)) for (int b = 0x80; b < 0x100; b++) set[b] = true;
                var bytes = new List<byte>();
                for (int b = 0; b < 256; b++) if (set[b]) bytes.Add((byte)b);
                leadBytes = SearchValues.Create(bytes.ToArray());
            }

            return leadBytes;
        }
    }

    bool IntersectsSurrogates()
    {
        for (int i = 0; i < ranges.Length; i += 2)
            if (ranges[i] <= 0xDFFF && ranges[i + 1] >= 0xD800) return true;
        return false;
    }

    /// <summary>The UTF-16 units that may begin a member: the member itself, or the high surrogate of a supplementary one.</summary>
    public SearchValues<char> AllChars
    {
        get
        {
            if (allChars == null)
            {
                var list = new List<char>();
                for (int i = 0; i < ranges.Length; i += 2)
                    for (int r = ranges[i]; r <= ranges[i + 1]; r++)
                        list.Add(r > 0xFFFF
                            ? (char)(0xD800 + ((r - 0x10000) >> 10))
                            : (char)r);
                allChars = SearchValues.Create(list.ToArray());
            }

            return allChars;
        }
    }

    TUnit[] AsciiUnits<TUnit>(bool members) where TUnit : unmanaged
    {
        int n = 0;
        for (int c = 0; c < 128; c++) if (HasAscii(c) == members) n++;
        var units = new TUnit[n];
        int k = 0;
        for (int c = 0; c < 128; c++)
            if (HasAscii(c) == members)
                units[k++] = typeof(TUnit) == typeof(byte) ? (TUnit)(object)(byte)c : (TUnit)(object)(char)c;
        return units;
    }

    /// <summary>Whether the class matches the ASCII code point c, which must be in range [0,127].</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool HasAscii(int c) =>
        (c < 64 ? (ascii0 >> c) & 1UL : (ascii1 >> (c - 64)) & 1UL) != 0;

    /// <summary>Whether the class matches the code point r, which may be −1 (past the input) and then is no member.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Contains(int r) => (uint)r < 128 ? HasAscii(r) : ContainsSlow(r);

    bool ContainsSlow(int r)
    {
        var range = ranges;
        // The binary search works over range pairs, so hi counts pairs, not ints.
        int lo = 0, hi = range.Length / 2;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (r > range[2 * mid + 1]) lo = mid + 1;
            else if (r < range[2 * mid]) hi = mid;
            else return true;
        }

        return false;
    }
}
