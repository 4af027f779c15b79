/*
 * Finds the earliest start, at or after a given position, where any of several needles matches,
 * and reports that start with the matching needle's length. The constructor scores each offset
 * that every needle covers by how common its distinct units are. It then picks the cheapest probe:
 * one or two anchor offsets, an adjacent byte pair, or a two-value pair for exact byte needles. It
 * also builds the value, mask and vector tables that the scans read. IndexOf dispatches to a
 * direct value search, ScanPair, ScanTwo or a per-entry vector loop, while IndexOfNarrowPair
 * serves the narrow byte case. Each scan turns vector compare masks into candidate starts,
 * verifies them lowest bit first, and hands its position to narrower vectors and then a scalar
 * loop for the last starts.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>Searches for the first position, at or after a given one, where any of several <see cref="Needle{T}" /> candidates matches, by probing the input at two anchor offsets and verifying each candidate the probe admits.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class MultiNeedle<T> where T : unmanaged, IEquatable<T>
{
    /// <summary>
    /// Charged once for each candidate start a probe lets through; Price multiplies it by the
    /// fraction of starts an offset admits, so an offset share of 0.1 costs 3.
    /// </summary>
    private const double StartCost = 30;
    /// <summary>
    /// Kept in caller order: VerifyAny and LiteralAt try candidates in this order, so when several
    /// match at one start the earliest in the array decides the reported length.
    /// </summary>
    private readonly Needle<T>[] needles;
    /// <summary>
    /// True only when every needle reports Exact; it selects plain-value probes, the direct value
    /// search for a single anchor, and the anchor-filtered verification in VerifyAny.
    /// </summary>
    private readonly bool exact;
    /// <summary>
    /// Per needle, in the same order as needles, the unit it has at o1 (and, below, at o2);
    /// VerifyAny verifies only the needles whose two entries equal the units found at a candidate
    /// start.
    /// </summary>
    private readonly T[] a1;
    private readonly T[] a2;
    /// <summary>
    /// Probe entries for o1: a start passes when its unit ORed with masks1[k] equals values1[k] for
    /// some k. Add appends to both lists together, so the two arrays always have equal length.
    /// </summary>
    private readonly T[] values1;
    private readonly T[] masks1;
    /// <summary>
    /// Probe entries for o2; when only one anchor is used these are the o1 tables themselves, so
    /// the two-anchor probes then test the same offset twice.
    /// </summary>
    private readonly T[] values2;
    private readonly T[] masks2;
    /// <summary>
    /// Anchor offsets from a start, both below minLength. A load of n units at o2 from any vector
    /// start up to last - n + 1 therefore ends at or before last + o2, which is inside the input.
    /// </summary>
    private readonly int o1, o2;
    private readonly bool two;
    /// <summary>
    /// Length of the shortest needle; the last start tried is input.Length - minLength, e.g. 9 for
    /// a 12-unit input and a 3-unit shortest needle.
    /// </summary>
    private readonly int minLength;
    /// <summary>
    /// Set when an adjacent byte-pair search won on cost; IndexOf then hands every search to
    /// ScanPair.
    /// </summary>
    private readonly bool pair;
    private readonly SearchValues<byte> anyBytes;
    private readonly SearchValues<char> anyChars;
    /// <summary>
    /// Set only for exact byte needles whose chosen offsets hold at most two units each;
    /// IndexOfNarrowPair scans with the four vectors below only in that case.
    /// </summary>
    private readonly bool narrowPair;
    /// <summary>
    /// Broadcast probe values: the A vectors hold the one or two units at o1, the B vectors those
    /// at o2, and the second vector of each repeats the first when there is only one unit.
    /// </summary>
    private readonly Vector256<byte> pairA0, pairA1, pairB0, pairB1;
    /// <summary>
    /// Number of fixed probe slots in the ScanTwo helpers; larger tables use the per-entry loop in
    /// IndexOf and add to Price.
    /// </summary>
    private const int Straight = 6;
    /// <summary>
    /// 16-bit words, each with the unit at o1 in the low byte and the unit at o1 + 1 in the high
    /// byte; there are at most PairSearch.Most of them.
    /// </summary>
    private readonly ushort[] pairs;
    /// <summary>
    /// The first row of each needle as bytes; LiteralAt compares them whole, in narrow mode only.
    /// </summary>
    private readonly byte[][] literals8;

    /// <summary>The estimated cost of searching for any of the candidates.</summary>
    public double Cost { get; }

    /// <summary>Creates the search over <paramref name="needles" />; with <paramref name="leadOnly" /> the only anchor is offset 0.</summary>
    public MultiNeedle(Needle<T>[] needles, bool leadOnly)
    {
        // The fold starts from true and int.MaxValue, so exact ends up true only if every needle
        // is exact, and minLength is the shortest needle.
        bool exact = true;
        int minLength = int.MaxValue;
        foreach (Needle<T> needle in needles)
        {
            exact &= needle.Exact;
            minLength = Math.Min(minLength, needle.Length);
        }

        // For each offset every needle covers: the distinct units any row has there, their probe
        // entries, and their share of text, summing 255 less each unit's rarity per thousand.
        int positions = leadOnly ? 1 : minLength;
        // Indexed by offset: the distinct units, the probe values and masks, and the summed share
        // of text.
        T[][] units = new T[positions][], values = new T[positions][], masks = new T[positions][];
        double[] share = new double[positions];
        for (int j = 0; j < positions; j++)
        {
            List<T> found = [];
            foreach (Needle<T> needle in needles)
            {
                // UnitsAt fills this buffer, which has one slot per row, and returns how many
                // units it wrote.
                Span<T> here = new T[needle.Rows.Length];
                foreach (T u in here[..needle.UnitsAt(j, here)])
                {
                    // Units are counted once per offset, so two needles sharing a unit do not
                    // double its share. Rarities 200 and 100 give 0.055 + 0.155 = 0.21.
                    if (!found.Contains(u))
                    {
                        found.Add(u);
                        share[j] += (255 - UnitRarity.Of(u)) / 1000.0;
                    }
                }
            }

            units[j] = [.. found];
            // Capped at 1 because the share stands for the fraction of starts the offset admits.
            share[j] = Math.Min(1, share[j]);
            // Exact needles probe plain values. Otherwise two units that Needle.TryMask relates share
            // one entry whose mask covers the bits they differ in.
            List<T> v = [], m = [];
            for (int x = 0; x < found.Count; x++)
            {
                // For exact needles the inner loop never runs, so the mask stays zero and the
                // probe value is the unit itself.
                T mask = default;
                for (int y = x + 1; !exact && y < found.Count; y++)
                {
                    if (Needle<T>.TryMask(found[x], found[y], out mask))
                    {
                        // The related unit is dropped so that it gets no entry of its own; the
                        // loop bound rereads found.Count after the removal.
                        found.RemoveAt(y);
                        break;
                    }
                }

                // The masked bits are set in the stored value because the probe compares unit |
                // mask against it. Add skips a value-and-mask pair that is already present.
                Add(v, m, Or(found[x], mask), mask);
            }

            values[j] = [.. v];
            masks[j] = [.. m];
        }

        // A probe at offsets a and b costs StartCost for each start it lets through, and past
        // Straight entries at either offset it loops over every entry at every step.
        double Price(int a, int b, bool both) =>
            (StartCost * (both ? share[a] * share[b] : share[a]))
            + ((both || !exact) && (values[a].Length > Straight || values[b].Length > Straight) ? (values[a].Length + values[b].Length) / (double)Straight : 0);

        // Starts from the offset with the lowest share; the strict comparison keeps the lower
        // offset on ties.
        int first = 0, second;
        for (int a = 1; a < positions; a++)
        {
            if (share[a] < share[first])
            {
                first = a;
            }
        }

        // A second anchor is taken unless there is one offset, or the rarest one is rare enough
        // alone for exact needles, whose single anchor is searched for by value.
        bool two = positions > 1 && !(exact && Alone(units[first]));
        // Exact byte needles with two offsets of at most two units apiece keep to such a pair.
        bool narrow = two && typeof(T) == typeof(byte) && exact && HasNarrowPair(units, positions);
        // With one anchor, second stays equal to first, so the o2 tables are the o1 tables.
        second = first;
        if (two)
        {
            // Every pair a < b is priced. The strict comparison keeps the earliest pair on ties,
            // and this search replaces the rarest-offset choice made above.
            double best = double.MaxValue;
            for (int a = 0; a < positions; a++)
            {
                for (int b = a + 1; b < positions; b++)
                {
                    // In narrow mode only pairs with at most two units at each offset qualify, so
                    // the two broadcast values per anchor in FindTwo256 cover every unit.
                    if ((!narrow || (units[a].Length <= 2 && units[b].Length <= 2)) && Price(a, b, true) < best)
                    {
                        best = Price(a, b, true);
                        (first, second) = (a, b);
                    }
                }
            }
        }

        // A single anchor is priced by its own share alone, since both is false.
        this.Cost = Price(first, second, two);

        // Exact byte needles whose units at two adjacent offsets form at most PairSearch.Most
        // words search for those words instead, when that lets fewer starts through.
        List<ushort> pairList = [];
        // Tried only for exact byte needles that use two anchors and are not narrow; each adjacent
        // pair of offsets competes.
        for (int j = 0; two && !narrow && typeof(T) == typeof(byte) && exact && j + 1 < positions; j++)
        {
            List<ushort> words = [];
            double hit = 0;
            foreach (Needle<T> needle in needles)
            {
                // Each needle gives one word, its unit at j in the low byte and its unit at j + 1
                // in the high byte; repeated words are kept once.
                int x = Unit(needle.UnitAt(j)), y = Unit(needle.UnitAt(j + 1));
                if (!words.Contains((ushort)(x | (y << 8))))
                {
                    words.Add((ushort)(x | (y << 8)));
                    // Estimated chance both units appear; rarities 200 and 155 give 55 × 100 / 1e6
                    // = 0.0055.
                    hit += (255 - UnitRarity.Of((byte)x)) * (255 - UnitRarity.Of((byte)y)) / 1e6;
                }
            }

            // Later j are compared against the already lowered Cost, so the cheapest pair under
            // the word limit wins; a winning pair also replaces o1 and o2.
            if (words.Count <= PairSearch.Most && StartCost * hit < this.Cost)
            {
                this.Cost = StartCost * hit;
                pairList = words;
                (first, second) = (j, j + 1);
            }
        }

        this.needles = needles;
        this.exact = exact;
        this.minLength = minLength;
        this.two = two;
        this.o1 = first;
        this.o2 = second;
        this.pair = pairList.Count != 0;
        this.pairs = [.. pairList];
        this.narrowPair = narrow;
        this.values1 = values[first];
        this.masks1 = masks[first];
        this.values2 = values[second];
        this.masks2 = masks[second];
        // Read after the final choice of first and second, including a pair override, so VerifyAny
        // filters on the offsets actually probed.
        this.a1 = Array.ConvertAll(needles, n => n.UnitAt(first));
        this.a2 = Array.ConvertAll(needles, n => n.UnitAt(second));
        // The single exact anchor finds more than three values through these.
        this.anyBytes = SearchValues.Create(typeof(T) == typeof(byte) ? MemoryMarshal.Cast<T, byte>(this.values1) : []);
        this.anyChars = SearchValues.Create(typeof(T) == typeof(byte) ? [] : MemoryMarshal.Cast<T, char>(this.values1));
        // Left empty unless narrow, so LiteralAt finds nothing outside narrow mode.
        this.literals8 = narrow ? Array.ConvertAll(needles, n => MemoryMarshal.Cast<T, byte>(n.Rows[0]).ToArray()) : [];
        if (narrow)
        {
            // In narrow mode the chosen offsets hold at most two exact values each, so entries 0
            // and 1 describe them fully; Slot repeats entry 0 when there is one value.
            byte[] x = MemoryMarshal.Cast<T, byte>(this.values1).ToArray(), y = MemoryMarshal.Cast<T, byte>(this.values2).ToArray();
            this.pairA0 = Vector256.Create(x[0]);
            // The byte instantiation's Slot is used because x and y are byte arrays here.
            this.pairA1 = Vector256.Create(MultiNeedle<byte>.Slot(x, 1));
            this.pairB0 = Vector256.Create(y[0]);
            this.pairB1 = Vector256.Create(MultiNeedle<byte>.Slot(y, 1));
        }
    }

    /// <summary>Searches bytes for the first position where one of the literals matches, probing the two anchor offsets against two values apiece and checking the literals only at a hit. Without such a pair it falls back to <see cref="IndexOf(ReadOnlySpan{T}, int, out int)" />.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int IndexOfNarrowPair(ReadOnlySpan<byte> input, int from, out int length)
    {
        if (!narrowPair)
        {
            // The input is reinterpreted as T units and searched the general way.
            return IndexOf(MemoryMarshal.Cast<byte, T>(input), from, out length);
        }

        length = -1;
        // The last start at which the shortest needle still fits; a from beyond it cannot match.
        int last = input.Length - this.minLength;
        if (from > last)
        {
            return -1;
        }

        ref byte start = ref MemoryMarshal.GetReference(input);

        int i = from;
        // The last start whose whole vector of lanes consists of valid starts; a negative value
        // skips the vector loop.
        int lastVector = last - Vector256<byte>.Count + 1;
        while (i <= lastVector)
        {
            // FindTwo256 returns the start of the first vector with a candidate, or a position
            // past lastVector with mask 0 when it runs out.
            i = MultiNeedle<byte>.FindTwo256(ref start, i, lastVector, this.o1, this.o2, this.pairA0, this.pairA1, this.pairB0, this.pairB1, out uint mask);
            if (mask == 0)
            {
                break;
            }

            do
            {
                // Bit k of the mask is lane k, so the lowest set bit is the leftmost candidate
                // start in the vector.
                int position = i + BitOperations.TrailingZeroCount(mask);
                length = this.LiteralAt(input, position);
                if (length >= 0)
                {
                    return position;
                }

                // Clears the lowest set bit so that the next candidate in the same vector is
                // tried.
                mask &= mask - 1;
            }
            while (mask != 0);

            // No candidate in this vector matched, so the search resumes at the next vector.
            i += Vector256<byte>.Count;
        }

        // Starts left over after the vector loop are checked one by one.
        while (i <= last)
        {
            length = this.LiteralAt(input, i);
            if (length >= 0)
            {
                return i;
            }

            i++;
        }

        return -1;
    }

    /// <summary>True when at least one pair of positions offers at most two values apiece.</summary>
    private static bool HasNarrowPair(T[][] values, int positions)
    {
        // One qualifying pair is enough; the constructor then limits its pair search to such
        // pairs.
        for (int a = 0; a < positions; a++)
        {
            for (int b = a + 1; b < positions; b++)
            {
                if (values[a].Length <= 2 && values[b].Length <= 2)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>True when the values are rare enough to anchor on by themselves: a single uppercase letter, digit, rare lowercase letter or uncommon punctuation mark, or a set made only of rare letters.</summary>
    private static bool Alone(T[] values)
    {
        // A single unit anchors alone if it is an uppercase letter, a digit, one of the listed
        // lowercase letters, or printable ASCII punctuation other than the five common marks.
        if (values.Length == 1)
        {
            int u = Unit(values[0]);
            if ((u >= 'A' && u <= 'Z') || (u >= '0' && u <= '9') || "jqxzk".IndexOf((char)u) >= 0 || (u > ' ' && u < 127 && !char.IsLetterOrDigit((char)u) && ",.'\"-".IndexOf((char)u) < 0))
            {
                return true;
            }
        }

        // Otherwise every unit must be ASCII and in the listed set; an empty set also passes,
        // since the loop finds nothing outside it.
        foreach (T value in values)
        {
            int u = Unit(value);
            if (u >= 128 || "ZXQKVJzqjx".IndexOf((char)u) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>True when the candidates are searched for at two anchor offsets.</summary>
    public bool Two => this.two;

    /// <summary>The first position at or after <paramref name="from" /> where one of the needles matches, or -1.</summary>
    public int IndexOf(ReadOnlySpan<T> input, int from) => this.IndexOf(input, from, out _);

    /// <summary>The first position at or after <paramref name="from" /> where one of the needles matches, and how many units it spans; -1 and a length of -1 when none does.</summary>
    public int IndexOf(ReadOnlySpan<T> input, int from, out int length)
    {
        // Length is set to -1 first so that every failing return reports -1.
        length = -1;
        int last = input.Length - this.minLength;
        if (from > last)
        {
            return -1;
        }

        int i = from;

        // A chosen byte pair takes precedence over every other strategy.
        if (this.pair)
        {
            return this.ScanPair(input, from, last, out length);
        }

        if (!this.two && this.exact)
        {
            // With a single exact anchor, search for its values directly and verify each hit.
            int y = this.o1;
            // The search runs over anchor positions rather than starts: with o1 = 2, from = 0 and
            // last = 10, the window covers positions 2 to 12, and a hit at window index 5 maps to
            // start 5.
            int cursor = from + y;
            int end = last + y;
            while (cursor <= end)
            {
                ReadOnlySpan<T> window = input.Slice(cursor, end - cursor + 1);
                T[] anchors = this.values1;
                // One to three values use the span overloads; larger sets use the SearchValues
                // built for T's unit width.
                int index = anchors.Length switch
                {
                    1 => window.IndexOf(anchors[0]),
                    2 => window.IndexOfAny(anchors[0], anchors[1]),
                    3 => window.IndexOfAny(anchors[0], anchors[1], anchors[2]),
                    _ => typeof(T) == typeof(byte)
                        ? MemoryMarshal.Cast<T, byte>(window).IndexOfAny(this.anyBytes)
                        : MemoryMarshal.Cast<T, char>(window).IndexOfAny(this.anyChars),
                };

                if (index < 0)
                {
                    return -1;
                }

                int found = cursor + index - y;
                length = this.VerifyAny(input, found);
                if (length >= 0)
                {
                    return found;
                }

                // Moves the cursor one past the rejected hit, so the same anchor is not found
                // again.
                cursor += index + 1;
            }

            return -1;
        }

        // Up to six values at each anchor fit the fixed-width probes.
        if (this.values1.Length <= Straight && this.values2.Length <= Straight)
        {
            return this.ScanTwo(input, from, last, out length);
        }

        // General path: any number of entries, each compared in turn with its mask.
        ref T start = ref MemoryMarshal.GetReference(input);
        int offset1 = this.o1, offset2 = this.o2;

        if (Vector256.IsHardwareAccelerated)
        {
            int lastVector = last - Vector256<T>.Count + 1;
            while (i <= lastVector)
            {
                ref T position = ref Unsafe.Add(ref start, i);
                Vector256<T> first = Vector256.LoadUnsafe(in position, (nuint)offset1);
                Vector256<T> firstMatch = Vector256<T>.Zero;
                for (int k = 0; k < this.values1.Length; k++)
                {
                    // An entry k admits a lane when lane | masks1[k] equals values1[k]; for exact
                    // needles the mask is zero and this is plain equality.
                    firstMatch |= Vector256.Equals(first | Vector256.Create(this.masks1[k]), Vector256.Create(this.values1[k]));
                }

                Vector256<T> second = Vector256.LoadUnsafe(in position, (nuint)offset2);
                Vector256<T> secondMatch = Vector256<T>.Zero;
                for (int k = 0; k < this.values2.Length; k++)
                {
                    secondMatch |= Vector256.Equals(second | Vector256.Create(this.masks2[k]), Vector256.Create(this.values2[k]));
                }

                // A start remains a candidate only if both anchors admit it.
                firstMatch &= secondMatch;
                if (firstMatch != Vector256<T>.Zero)
                {
                    // One bit per lane, so the lowest set bit is the leftmost candidate start.
                    uint mask = Vector256.ExtractMostSignificantBits(firstMatch);
                    do
                    {
                        int found = i + BitOperations.TrailingZeroCount(mask);
                        length = this.VerifyAny(input, found);
                        if (length >= 0)
                        {
                            return found;
                        }

                        mask &= mask - 1;
                    }
                    while (mask != 0);
                }

                i += Vector256<T>.Count;
            }
        }

        // Covers the starts left after the vector loop, and every start when 256-bit vectors are
        // not accelerated.
        while (i <= last)
        {
            length = this.VerifyAny(input, i);
            if (length >= 0)
            {
                return i;
            }

            i++;
        }

        return -1;
    }

    /// <summary>
    /// Scans with the six-slot probes, moving from 256-bit vectors to 128-bit vectors and then to a
    /// scalar tail; each stage resumes at the position where the previous one stopped.
    /// </summary>
    private int ScanTwo(ReadOnlySpan<T> input, int from, int last, out int length)
    {
        length = -1;
        ref T start = ref MemoryMarshal.GetReference(input);

        T[] v1 = this.values1;
        T[] m1 = this.masks1;
        T[] v2 = this.values2;
        T[] m2 = this.masks2;
        // Non-exact needles need the mask-aware probes.
        bool masked = !this.exact;

        int i = from;

        if (!masked && v1.Length <= 2 && v2.Length <= 2 && Vector256.IsHardwareAccelerated)
        {
            // With at most two exact values at each anchor, the two-value probe suffices.
            Vector256<T> v10 = Vector256.Create(v1[0]), v11 = Vector256.Create(Slot(v1, 1));
            // Slot repeats entry 0 for a missing second value, which leaves the OR of comparisons
            // unchanged.
            Vector256<T> v20 = Vector256.Create(v2[0]), v21 = Vector256.Create(Slot(v2, 1));
            int lastVector = last - Vector256<T>.Count + 1;
            while (i <= lastVector)
            {
                i = FindTwo256(ref start, i, lastVector, this.o1, this.o2, v10, v11, v20, v21, out uint mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    int position = i + BitOperations.TrailingZeroCount(mask);
                    length = this.VerifyAny(input, position);
                    if (length >= 0)
                    {
                        return position;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);

                i += Vector256<T>.Count;
            }
        }

        // When the two-value stage has run, i is already past this lastVector, so this loop runs
        // only for tables it did not handle.
        if (Vector256.IsHardwareAccelerated)
        {
            int lastVector = last - Vector256<T>.Count + 1;
            while (i <= lastVector)
            {
                // Tables shorter than six are padded by Slot with entry 0, and in masked mode each
                // padded value keeps its own mask, since both arrays are padded the same way.
                i = masked
                    ? FindAnyMasked256(
                        ref start, i, lastVector, this.o1, this.o2,
                        Vector256.Create(v1[0]), Vector256.Create(Slot(v1, 1)), Vector256.Create(Slot(v1, 2)), Vector256.Create(Slot(v1, 3)), Vector256.Create(Slot(v1, 4)), Vector256.Create(Slot(v1, 5)),
                        Vector256.Create(m1[0]), Vector256.Create(Slot(m1, 1)), Vector256.Create(Slot(m1, 2)), Vector256.Create(Slot(m1, 3)), Vector256.Create(Slot(m1, 4)), Vector256.Create(Slot(m1, 5)),
                        Vector256.Create(v2[0]), Vector256.Create(Slot(v2, 1)), Vector256.Create(Slot(v2, 2)), Vector256.Create(Slot(v2, 3)), Vector256.Create(Slot(v2, 4)), Vector256.Create(Slot(v2, 5)),
                        Vector256.Create(m2[0]), Vector256.Create(Slot(m2, 1)), Vector256.Create(Slot(m2, 2)), Vector256.Create(Slot(m2, 3)), Vector256.Create(Slot(m2, 4)), Vector256.Create(Slot(m2, 5)),
                        out uint mask)
                    : FindAny256(
                        ref start, i, lastVector, this.o1, this.o2,
                        Vector256.Create(v1[0]), Vector256.Create(Slot(v1, 1)), Vector256.Create(Slot(v1, 2)), Vector256.Create(Slot(v1, 3)), Vector256.Create(Slot(v1, 4)), Vector256.Create(Slot(v1, 5)),
                        Vector256.Create(v2[0]), Vector256.Create(Slot(v2, 1)), Vector256.Create(Slot(v2, 2)), Vector256.Create(Slot(v2, 3)), Vector256.Create(Slot(v2, 4)), Vector256.Create(Slot(v2, 5)),
                        out mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    int position = i + BitOperations.TrailingZeroCount(mask);
                    length = this.VerifyAny(input, position);
                    if (length >= 0)
                    {
                        return position;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);

                i += Vector256<T>.Count;
            }
        }

        // Picks up the starts too close to the end for a 256-bit vector, or all starts when only
        // 128-bit vectors are accelerated.
        if (Vector128.IsHardwareAccelerated)
        {
            int lastVector = last - Vector128<T>.Count + 1;
            while (i <= lastVector)
            {
                i = masked
                    ? FindAnyMasked128(
                        ref start, i, lastVector, this.o1, this.o2,
                        Vector128.Create(v1[0]), Vector128.Create(Slot(v1, 1)), Vector128.Create(Slot(v1, 2)), Vector128.Create(Slot(v1, 3)), Vector128.Create(Slot(v1, 4)), Vector128.Create(Slot(v1, 5)),
                        Vector128.Create(m1[0]), Vector128.Create(Slot(m1, 1)), Vector128.Create(Slot(m1, 2)), Vector128.Create(Slot(m1, 3)), Vector128.Create(Slot(m1, 4)), Vector128.Create(Slot(m1, 5)),
                        Vector128.Create(v2[0]), Vector128.Create(Slot(v2, 1)), Vector128.Create(Slot(v2, 2)), Vector128.Create(Slot(v2, 3)), Vector128.Create(Slot(v2, 4)), Vector128.Create(Slot(v2, 5)),
                        Vector128.Create(m2[0]), Vector128.Create(Slot(m2, 1)), Vector128.Create(Slot(m2, 2)), Vector128.Create(Slot(m2, 3)), Vector128.Create(Slot(m2, 4)), Vector128.Create(Slot(m2, 5)),
                        out uint mask)
                    : FindAny128(
                        ref start, i, lastVector, this.o1, this.o2,
                        Vector128.Create(v1[0]), Vector128.Create(Slot(v1, 1)), Vector128.Create(Slot(v1, 2)), Vector128.Create(Slot(v1, 3)), Vector128.Create(Slot(v1, 4)), Vector128.Create(Slot(v1, 5)),
                        Vector128.Create(v2[0]), Vector128.Create(Slot(v2, 1)), Vector128.Create(Slot(v2, 2)), Vector128.Create(Slot(v2, 3)), Vector128.Create(Slot(v2, 4)), Vector128.Create(Slot(v2, 5)),
                        out mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    int position = i + BitOperations.TrailingZeroCount(mask);
                    length = this.VerifyAny(input, position);
                    if (length >= 0)
                    {
                        return position;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);

                i += Vector128<T>.Count;
            }
        }

        // Starts too close to the end for any vector are verified one by one.
        while (i <= last)
        {
            length = this.VerifyAny(input, i);
            if (length >= 0)
            {
                return i;
            }

            i++;
        }

        return -1;
    }

    /// <summary>Finds, from <paramref name="i" />, the first vector whose positions hold <paramref name="a0" /> or <paramref name="a1" /> at <paramref name="o1" /> and <paramref name="b0" /> or <paramref name="b1" /> at <paramref name="o2" />, looking at two vectors per step; <paramref name="mask" /> receives the matching positions, or 0 when none is found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int FindTwo256(ref T s, int i, int lastVector, int o1, int o2, Vector256<T> a0, Vector256<T> a1, Vector256<T> b0, Vector256<T> b1, out uint mask)
    {
        // Lanes per vector: 32 for bytes and 16 for 16-bit units.
        int n = Vector256<T>.Count;
        // Two vectors are tested per step while the second one still starts at or before
        // lastVector.
        while (i + n <= lastVector)
        {
            ref T position = ref Unsafe.Add(ref s, i);
            Vector256<T> x = Vector256.LoadUnsafe(in position, (nuint)o1);
            Vector256<T> y = Vector256.LoadUnsafe(in position, (nuint)o2);
            Vector256<T> p = Vector256.LoadUnsafe(in position, (nuint)(o1 + n));
            Vector256<T> q = Vector256.LoadUnsafe(in position, (nuint)(o2 + n));
            Vector256<T> first = (Vector256.Equals(x, a0) | Vector256.Equals(x, a1)) & (Vector256.Equals(y, b0) | Vector256.Equals(y, b1));
            Vector256<T> second = (Vector256.Equals(p, a0) | Vector256.Equals(p, a1)) & (Vector256.Equals(q, b0) | Vector256.Equals(q, b1));
            if ((first | second) != Vector256<T>.Zero)
            {
                // The first vector is reported before the second so that the earliest candidate
                // comes first.
                if (first != Vector256<T>.Zero)
                {
                    mask = Vector256.ExtractMostSignificantBits(first);
                    return i;
                }

                mask = Vector256.ExtractMostSignificantBits(second);
                return i + n;
            }

            i += 2 * n;
        }

        // A last single vector is tested when fewer than two remain.
        while (i <= lastVector)
        {
            ref T position = ref Unsafe.Add(ref s, i);
            Vector256<T> x = Vector256.LoadUnsafe(in position, (nuint)o1);
            Vector256<T> y = Vector256.LoadUnsafe(in position, (nuint)o2);
            Vector256<T> looked = (Vector256.Equals(x, a0) | Vector256.Equals(x, a1)) & (Vector256.Equals(y, b0) | Vector256.Equals(y, b1));
            if (looked != Vector256<T>.Zero)
            {
                mask = Vector256.ExtractMostSignificantBits(looked);
                return i;
            }

            i += n;
        }

        // Exhausted: the returned i lies past lastVector, which ends the caller's loop.
        mask = 0;
        return i;
    }

    private static int FindAny256(ref T s, int i, int lastVector, int o1, int o2, Vector256<T> p0, Vector256<T> p1, Vector256<T> p2, Vector256<T> p3, Vector256<T> p4, Vector256<T> p5, Vector256<T> q0, Vector256<T> q1, Vector256<T> q2, Vector256<T> q3, Vector256<T> q4, Vector256<T> q5, out uint mask)
    {
        for (; i <= lastVector; i += Vector256<T>.Count)
        {
            ref T position = ref Unsafe.Add(ref s, i);
            Vector256<T> first = Vector256.LoadUnsafe(in position, (nuint)o1);
            Vector256<T> second = Vector256.LoadUnsafe(in position, (nuint)o2);
            // Repeated padding entries compare the same values again and do not change the result.
            Vector256<T> looked = (Vector256.Equals(first, p0) | Vector256.Equals(first, p1) | Vector256.Equals(first, p2) | Vector256.Equals(first, p3) | Vector256.Equals(first, p4) | Vector256.Equals(first, p5))
                & (Vector256.Equals(second, q0) | Vector256.Equals(second, q1) | Vector256.Equals(second, q2) | Vector256.Equals(second, q3) | Vector256.Equals(second, q4) | Vector256.Equals(second, q5));
            if (looked != Vector256<T>.Zero)
            {
                mask = Vector256.ExtractMostSignificantBits(looked);
                return i;
            }
        }

        mask = 0;
        return i;
    }

    private static int FindAny128(ref T s, int i, int lastVector, int o1, int o2, Vector128<T> p0, Vector128<T> p1, Vector128<T> p2, Vector128<T> p3, Vector128<T> p4, Vector128<T> p5, Vector128<T> q0, Vector128<T> q1, Vector128<T> q2, Vector128<T> q3, Vector128<T> q4, Vector128<T> q5, out uint mask)
    {
        for (; i <= lastVector; i += Vector128<T>.Count)
        {
            ref T position = ref Unsafe.Add(ref s, i);
            Vector128<T> first = Vector128.LoadUnsafe(in position, (nuint)o1);
            Vector128<T> second = Vector128.LoadUnsafe(in position, (nuint)o2);
            Vector128<T> looked = (Vector128.Equals(first, p0) | Vector128.Equals(first, p1) | Vector128.Equals(first, p2) | Vector128.Equals(first, p3) | Vector128.Equals(first, p4) | Vector128.Equals(first, p5))
                & (Vector128.Equals(second, q0) | Vector128.Equals(second, q1) | Vector128.Equals(second, q2) | Vector128.Equals(second, q3) | Vector128.Equals(second, q4) | Vector128.Equals(second, q5));
            if (looked != Vector128<T>.Zero)
            {
                mask = Vector128.ExtractMostSignificantBits(looked);
                return i;
            }
        }

        mask = 0;
        return i;
    }

    private static int FindAnyMasked256(
        ref T s, int i, int lastVector, int o1, int o2,
        Vector256<T> p0, Vector256<T> p1, Vector256<T> p2, Vector256<T> p3, Vector256<T> p4, Vector256<T> p5, Vector256<T> mp0, Vector256<T> mp1, Vector256<T> mp2, Vector256<T> mp3, Vector256<T> mp4, Vector256<T> mp5,
        Vector256<T> q0, Vector256<T> q1, Vector256<T> q2, Vector256<T> q3, Vector256<T> q4, Vector256<T> q5, Vector256<T> mq0, Vector256<T> mq1, Vector256<T> mq2, Vector256<T> mq3, Vector256<T> mq4, Vector256<T> mq5,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector256<T>.Count)
        {
            ref T position = ref Unsafe.Add(ref s, i);
            Vector256<T> first = Vector256.LoadUnsafe(in position, (nuint)o1);
            Vector256<T> second = Vector256.LoadUnsafe(in position, (nuint)o2);
            // A lane passes an entry when lane | mask equals value: with mask 0x20 and value 0x61,
            // both 0x41 and 0x61 pass.
            Vector256<T> looked = (Vector256.Equals(first | mp0, p0) | Vector256.Equals(first | mp1, p1) | Vector256.Equals(first | mp2, p2) | Vector256.Equals(first | mp3, p3) | Vector256.Equals(first | mp4, p4) | Vector256.Equals(first | mp5, p5))
                & (Vector256.Equals(second | mq0, q0) | Vector256.Equals(second | mq1, q1) | Vector256.Equals(second | mq2, q2) | Vector256.Equals(second | mq3, q3) | Vector256.Equals(second | mq4, q4) | Vector256.Equals(second | mq5, q5));
            if (looked != Vector256<T>.Zero)
            {
                mask = Vector256.ExtractMostSignificantBits(looked);
                return i;
            }
        }

        mask = 0;
        return i;
    }

    private static int FindAnyMasked128(
        ref T s, int i, int lastVector, int o1, int o2,
        Vector128<T> p0, Vector128<T> p1, Vector128<T> p2, Vector128<T> p3, Vector128<T> p4, Vector128<T> p5, Vector128<T> mp0, Vector128<T> mp1, Vector128<T> mp2, Vector128<T> mp3, Vector128<T> mp4, Vector128<T> mp5,
        Vector128<T> q0, Vector128<T> q1, Vector128<T> q2, Vector128<T> q3, Vector128<T> q4, Vector128<T> q5, Vector128<T> mq0, Vector128<T> mq1, Vector128<T> mq2, Vector128<T> mq3, Vector128<T> mq4, Vector128<T> mq5,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector128<T>.Count)
        {
            ref T position = ref Unsafe.Add(ref s, i);
            Vector128<T> first = Vector128.LoadUnsafe(in position, (nuint)o1);
            Vector128<T> second = Vector128.LoadUnsafe(in position, (nuint)o2);
            Vector128<T> looked = (Vector128.Equals(first | mp0, p0) | Vector128.Equals(first | mp1, p1) | Vector128.Equals(first | mp2, p2) | Vector128.Equals(first | mp3, p3) | Vector128.Equals(first | mp4, p4) | Vector128.Equals(first | mp5, p5))
                & (Vector128.Equals(second | mq0, q0) | Vector128.Equals(second | mq1, q1) | Vector128.Equals(second | mq2, q2) | Vector128.Equals(second | mq3, q3) | Vector128.Equals(second | mq4, q4) | Vector128.Equals(second | mq5, q5));
            if (looked != Vector128<T>.Zero)
            {
                mask = Vector128.ExtractMostSignificantBits(looked);
                return i;
            }
        }

        mask = 0;
        return i;
    }

    /// <summary>
    /// Used only for byte needles, since pair is set only then; the search starts at o1, the lower
    /// offset of the adjacent pair.
    /// </summary>
    private int ScanPair(ReadOnlySpan<T> input, int from, int last, out int length)
    {
        length = -1;
        // The span is reinterpreted as bytes for PairSearch, which takes byte references.
        ref byte b = ref Unsafe.As<T, byte>(ref MemoryMarshal.GetReference(input));
        ushort[] pairsLocal = this.pairs;

        int cursor = from;
        int o = this.o1;

        if (Vector256.IsHardwareAccelerated)
        {
            int lastVector = last - Vector256<byte>.Count + 1;
            while (cursor <= lastVector)
            {
                // There are six pair slots. Missing entries repeat entry 0 through PairSlot.
                cursor = PairSearch.Find256(
                    ref b, cursor, lastVector, o,
                    Vector256.Create(pairsLocal[0]), Vector256.Create(PairSlot(pairsLocal, 1)), Vector256.Create(PairSlot(pairsLocal, 2)), Vector256.Create(PairSlot(pairsLocal, 3)), Vector256.Create(PairSlot(pairsLocal, 4)), Vector256.Create(PairSlot(pairsLocal, 5)),
                    out uint mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    // Candidate bits are converted to starts and verified exactly as in the other
                    // scans.
                    int position = cursor + BitOperations.TrailingZeroCount(mask);
                    length = this.VerifyAny(input, position);
                    if (length >= 0)
                    {
                        return position;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);

                cursor += Vector256<byte>.Count;
            }
        }

        if (Vector128.IsHardwareAccelerated)
        {
            int lastVector = last - Vector128<byte>.Count + 1;
            while (cursor <= lastVector)
            {
                // The 128-bit stage resumes where the 256-bit stage stopped.
                cursor = PairSearch.Find128(
                    ref b, cursor, lastVector, o,
                    Vector128.Create(pairsLocal[0]), Vector128.Create(PairSlot(pairsLocal, 1)), Vector128.Create(PairSlot(pairsLocal, 2)), Vector128.Create(PairSlot(pairsLocal, 3)), Vector128.Create(PairSlot(pairsLocal, 4)), Vector128.Create(PairSlot(pairsLocal, 5)),
                    out uint mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    int position = cursor + BitOperations.TrailingZeroCount(mask);
                    length = this.VerifyAny(input, position);
                    if (length >= 0)
                    {
                        return position;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);

                cursor += Vector128<byte>.Count;
            }
        }

        // Starts left over after the vector stages are verified one by one.
        while (cursor <= last)
        {
            length = this.VerifyAny(input, cursor);
            if (length >= 0)
            {
                return cursor;
            }

            cursor++;
        }

        return -1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Unit(T u)
    {
        // Widens a unit to int: a byte, or the unit read as an unsigned 16-bit value otherwise.
        return typeof(T) == typeof(byte) ? Unsafe.As<T, byte>(ref u) : Unsafe.As<T, ushort>(ref u);
    }

    private static T Or(T u, T mask)
    {
        // Computed in int and narrowed back to T's width; both inputs fit that width, so the OR
        // loses nothing.
        int unit = Unit(u) | Unit(mask);
        if (typeof(T) == typeof(byte))
        {
            byte narrow = (byte)unit;
            return Unsafe.As<byte, T>(ref narrow);
        }

        ushort wide = (ushort)unit;
        return Unsafe.As<ushort, T>(ref wide);
    }

    private static void Add(List<T> values, List<T> masks, T value, T mask)
    {
        // A value-and-mask pair already present is skipped, so the probe tables hold no duplicate
        // entries.
        for (int i = 0; i < values.Count; i++)
        {
            if (values[i].Equals(value))
            {
                if (masks[i].Equals(mask))
                {
                    return;
                }
            }
        }

        values.Add(value);
        masks.Add(mask);
    }

    private int LiteralAt(ReadOnlySpan<byte> input, int start)
    {
        // Slicing from start requires start to lie within the input; callers pass starts no
        // greater than last.
        ReadOnlySpan<byte> tail = input[start..];
        foreach (byte[] literal in this.literals8)
        {
            // The first literal that prefixes the tail wins, so literal order decides the reported
            // length.
            if (tail.StartsWith(literal))
            {
                return literal.Length;
            }
        }

        return -1;
    }

    private int VerifyAny(ReadOnlySpan<T> input, int start)
    {
        Needle<T>[] needles = this.needles;
        // Non-exact needles are tried in order, with no anchor filter.
        if (!this.exact)
        {
            foreach (Needle<T> needle in needles)
            {
                // The remaining length is checked first, so no needle is verified past the end of
                // the input.
                if (input.Length - start >= needle.Length && needle.Verify(input, start))
                {
                    return needle.Length;
                }
            }

            return -1;
        }

        // Only the needles whose anchor values are the ones found at the two offsets are verified.
        T u1 = input[start + this.o1], u2 = input[start + this.o2];
        // Starts are at most last, and both offsets are below minLength, so these reads stay
        // inside the input.
        T[] anchors1 = this.a1, anchors2 = this.a2;
        for (int i = 0; i < needles.Length; i++)
        {
            // Only the needles whose anchor units equal the units found are verified; the first
            // needle to verify gives the length.
            if (u1.Equals(anchors1[i]) && u2.Equals(anchors2[i]))
            {
                Needle<T> needle = needles[i];
                if (input.Length - start >= needle.Length && needle.Verify(input, start))
                {
                    return needle.Length;
                }
            }
        }

        return -1;
    }

    /// <summary>The value at <paramref name="k" />, or the first value when the table is shorter, so that every probe slot has a value to compare against.</summary>
    internal static T Slot(T[] values, int k) => k < values.Length ? values[k] : values[0];

    /// <summary>
    /// This is the same padding rule as Slot, applied to the pair table.
    /// </summary>
    internal static ushort PairSlot(ushort[] values, int k) => k < values.Length ? values[k] : values[0];
}
