/*
 * Finds the first offset in a span where a fixed-length literal matches, given as one or more rows
 * whose segments each match when any row matches there. The constructor scores each column by
 * summing a rarity-derived value over its distinct words, picks up to three head columns with at
 * most three distinct words each, and settles a Mode; it also builds the verify aids, which are a
 * case fold, per-position word sets or a runtime string set. IndexOf dispatches on that mode:
 * single-head needles go through the runtime's span search, and multi-head ones go through Scan or
 * ScanPair, whose stages run widest vectors first and resume where the previous stage stopped.
 * Every candidate a head filter yields is confirmed by Verify before it is returned, lowest offset
 * first.
 */
using System;
using System.Buffers;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// A literal search over one or more rows of words that share one length.
/// The needle picks up to three head offsets with at most three words apiece,
/// scans for them with vector compares where the hardware allows, and
/// verifies each candidate against the rows.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed partial class Needle<T>
    where T : unmanaged, IEquatable<T>
{
    /// <summary>The most rows a needle keeps.</summary>
    public const int MaxRows = 4;

    /// <summary>
    /// Every row has the length of the first, and the constructor reads that as Length; positions
    /// line up across rows.
    /// </summary>
    private readonly T[][] rows;
    /// <summary>
    /// Set only together with spanString, and it sends IndexOf to the Span mode.
    /// </summary>
    private readonly bool prefersString;
    private readonly SearchValues<string>? spanString;
    /// <summary>
    /// Holds n+1 boundaries for n segments, so a single segment is {0, Length}; VerifyForms walks
    /// consecutive pairs.
    /// </summary>
    private readonly int[] starts;              // Segment boundaries over the rows.
    /// <summary>
    /// A one-row needle, which Verify compares with one SequenceEqual.
    /// </summary>
    private readonly bool exact;
    /// <summary>
    /// Built by MakeFold; when non-null it is the first verify form VerifyForms tries, ahead of the
    /// unit sets and the segment walk.
    /// </summary>
    private readonly T[]? foldLower;
    private readonly T[]? foldMask;
    /// <summary>
    /// Each column's distinct words with repeats filling the spare slots, built only when no fold
    /// exists and no column has four distinct words.
    /// </summary>
    private readonly T[]? unitA, unitB, unitC;  // Per-position word sets, at most three.
    /// <summary>
    /// Left at None when the constructor returns early, and then IndexOf throws and CanSearch is
    /// false.
    /// </summary>
    private readonly Mode mode;
    /// <summary>
    /// Head offsets from most to least selective; o2 and o3 repeat the previous head when fewer
    /// columns qualify.
    /// </summary>
    private readonly int o1, o2, o3;
    /// <summary>
    /// Head words: a is the primary row's word and b and c the next distinct ones, with repeats
    /// filling any spare slot, so an "equals a or b or c" test stays exact.
    /// </summary>
    private readonly T a1, b1, c1, a2, b2, c2, a3, b3, c3;
    private readonly T m1, m2, m3;              // Fold masks: the class packed into the target unit.
    private readonly bool masked;               // Some row positions are class sets, not single words.
    private readonly bool packable;             // The byte-plane AVX2 scan applies.

    /// <summary>
    /// Scores are summed per column, so only a column scoring zero or one reaches this bound, which
    /// in practice is a single word whose value from UnitRarity.Of is 254 or 255.
    /// </summary>
    private const int SingleShare = 1;

    /// <summary>
    /// A needle over <paramref name="rows"/> of one length; each segment between two of
    /// <paramref name="starts"/> matches when any row matches there.
    /// </summary>
    public Needle(T[][] rows, int[] starts)
    {
        // The arrays are stored as given, not copied.
        this.rows = rows;
        this.starts = starts;
        int n = rows[0].Length;
        Length = n;
        // Exact means exactly one row; every other count goes through VerifyForms.
        exact = rows.Length == 1;
        // Beyond four rows, UnitsAt could need more than the MaxRows-slot buffer below, so
        // construction stops with mode None.
        if (rows.Length > MaxRows)
        {
            // Verify still compares segment by segment, but no head holds that many words.
            return;
        }

        // A fold exists only when the rows differ at most in ASCII letter case per position;
        // otherwise MakeFold leaves both arrays null.
        if (!exact && Positionwise)
        {
            // Positions pair up across the rows, so a per-position test verifies exactly.
            MakeFold(out foldLower, out foldMask);
        }

        // A column's share sums 255 less the rarity of each of its words, roughly how many
        // positions in a thousand it passes; the rarest columns become the heads.
        int[] shares = new int[n], counts = new int[n];
        // Fits because at most MaxRows rows reach this point, so UnitsAt writes at most MaxRows
        // distinct words.
        Span<T> values = stackalloc T[MaxRows];
        int widest = 0;
        for (int j = 0; j < n; j++)
        {
            // Counts distinct words only, so two rows with the same word at j add its score once.
            counts[j] = UnitsAt(j, values);
            widest = Math.Max(widest, counts[j]);
            foreach (T u in values.Slice(0, counts[j]))
            {
                // Example: a column holding one word whose UnitRarity.Of is 250 scores 5, while a
                // column with two words rated 250 and 240 scores 5 + 15 = 20; lower scores rank as
                // rarer.
                shares[j] += 255 - UnitRarity.Of(u);
            }
        }

        // Unit sets replace the segment walk only when each column has three or fewer distinct
        // words, since ValuesAt keeps at most three.
        if (!exact && Positionwise && foldLower == null && widest < MaxRows)
        {
            unitA = new T[n];
            unitB = new T[n];
            unitC = new T[n];
            for (int j = 0; j < n; j++)
            {
                // Fills column j of the three arrays with its distinct words, repeating the first
                // when fewer than three exist.
                ValuesAt(j, out unitA[j], out unitB[j], out unitC[j]);
            }
        }

        // Rows that are whole alternatives (one segment) let the runtime's string set search
        // exactly, with no verify.
        if (typeof(T) == typeof(ushort) && !exact && starts.Length == 2)
        {
            // A hit from this ordinal string set is already a full match, so the Span path returns
            // it with no Verify.
            spanString = SearchValues.Create(
                Array.ConvertAll(rows, row => new string(MemoryMarshal.Cast<T, char>(row))), StringComparison.Ordinal);
            prefersString = true;
        }

        // Picks three distinct columns in order of increasing score; each call excludes the heads
        // already chosen and returns -1 once no eligible column remains.
        o1 = Rarest(shares, counts, -1, -1);
        int second = Rarest(shares, counts, o1, -1);
        int third = Rarest(shares, counts, o1, second);
        // Repeating a head means a second compare on the same column, which cannot reject a
        // position the first accepted.
        o2 = second < 0 ? o1 : second;
        o3 = third < 0 ? o2 : third;
        // An empty exact needle also takes the Span path, where the span IndexOf of an empty row
        // returns from.
        if (prefersString || (exact && n == 0))
        {
            mode = Mode.Span;
            return;
        }

        // Rarest skips columns with four distinct words, so this can only happen when every column
        // has four.
        if (o1 < 0)
        {
            // Every position holds four words: nothing to scan for.
            return;
        }

        // Missing heads repeat the one before, so the unused slots never reject a match.
        ValuesAt(o1, out a1, out b1, out c1);
        // When o2 or o3 repeats o1, these copy the same words, keeping the duplicate head
        // consistent with the first.
        ValuesAt(o2, out a2, out b2, out c2);
        ValuesAt(o3, out a3, out b3, out c3);
        // Example: if o1 scores 1, one word at o1 is already about as selective as a head pair, so
        // the extra heads are dropped.
        if (second < 0 || shares[o1] <= SingleShare)
        {
            // One head: a one-word needle, or a single word as rare as any, which the runtime's
            // single-word search finds fastest.
            mode = counts[o1] == 1 ? Mode.One : counts[o1] == 2 ? Mode.OneOfTwo : Mode.OneOfThree;
        }
        else if (typeof(T) == typeof(byte) && counts[o1] == 1 && counts[o2] == 1 && Math.Abs(o1 - o2) == 1)
        {
            // Byte needles whose two best heads are single adjacent words search for that two-byte
            // pair at the lower offset.
            mode = Mode.Pair;
        }
        else
        {
            // Folded means some head has two or three words, so a single equality per head would
            // miss rows.
            bool folded = counts[o1] > 1 || counts[o2] > 1 || counts[o3] > 1;
            mode = third < 0
                ? folded ? Mode.TwoFolded : Mode.Two
                : folded ? Mode.ThreeFolded : Mode.Three;
            // The masks merge two words a head, so three words or a word pair that no OR-mask
            // covers leave the heads on separate compares.
            masked = folded & Mask(a1, b1, c1, out m1) & Mask(a2, b2, c2, out m2) & Mask(a3, b3, c3, out m3);
            // Mask is combined with the non-short-circuit &, so every call runs and assigns its
            // out mask even after one fails.
            packable = typeof(T) == typeof(ushort) && masked &&
                (Unit(a1) | Unit(m1) | Unit(a2) | Unit(m2) | Unit(a3) | Unit(m3)) < 256;
        }
    }

    /// <summary>
    /// One row and one segment covering it, so the needle is exact.
    /// </summary>
    public Needle(T[] units)
        : this([units], [0, units.Length])
    {
    }

    /// <summary>
    /// The mask that folds a, b and c into one compare: zero when all are equal,
    /// otherwise c must equal b and one of a and b must lack their differing bits.
    /// </summary>
    private static bool Mask(T a, T b, T c, out T mask)
    {
        // Example: a = 0x61 and b = c = 0x41 give diff = 0x20; a holds that bit, so after the swap
        // 0x41 lacks it and the mask is 0x20, making a | mask the compare target.
        int va = Unit(a), vb = Unit(b), vc = Unit(c);
        if (va == vb && vb == vc)
        {
            mask = default;
            return true;
        }

        // An OR-mask can merge only two values, so a third distinct word defeats it.
        if (vc != vb)
        {
            mask = default;
            return false;
        }

        int diff = va ^ vb;
        // The word that lacks the differing bits becomes va; if both have some of them set, no
        // single OR brings them together.
        if ((va & diff) != 0)
        {
            (va, vb) = (vb, va);
            if ((va & diff) != 0)
            {
                mask = default;
                return false;
            }
        }

        // Both words OR'd with diff equal a | diff, so comparing input | mask with that target
        // accepts exactly the two words.
        mask = FromUnit(diff);
        return true;
    }

    /// <summary>
    /// Every row's length, and the count of words each match spans.
    /// </summary>
    public int Length { get; }

    /// <summary>Whether the needle has a search mode.</summary>
    public bool CanSearch => mode != Mode.None;

    /// <summary>Whether the needle is a single row compared whole.</summary>
    public bool Exact => exact;

    /// <summary>
    /// Whether offsets pair up across the rows: exact needles, and needles whose
    /// segments end exactly at Length.
    /// </summary>
    internal bool Positionwise => exact || starts.Length - 1 == Length;

    /// <summary>The compared rows (read-only test and diagnostic view).</summary>
    internal T[][] Rows => rows;

    /// <summary>The primary head: its offset and first word.</summary>
    public int Offset1 => o1;
    /// <summary>
    /// The first head's primary-row word, from ValuesAt at o1.
    /// </summary>
    public T Value1 => a1;

    /// <summary>
    /// Equals Offset1 when no second head qualified.
    /// </summary>
    public int Offset2 => o2;
    public T Value2 => a2;

    /// <summary>The needle's word at one position: the primary row's.</summary>
    public T UnitAt(int offset) => rows[0][offset];

    /// <summary>
    /// The distinct words among all rows at one position, first-occurrence order;
    /// returns the count (at most <see cref="MaxRows"/>, into <c>values</c>).
    /// </summary>
    public int UnitsAt(int offset, Span<T> values)
    {
        // The linear scan over up to MaxRows values keeps first-occurrence order, so values[0] is
        // always the primary row's word.
        int n = 0;
        foreach (T[] row in rows)
        {
            T u = row[offset];
            bool seen = false;
            for (int v = 0; v < n; v++)
            {
                // Uses |= rather than breaking early, so every stored value is compared.
                seen |= values[v].Equals(u);
            }

            if (!seen)
            {
                values[n++] = u;
            }
        }

        // Also the width the constructor uses to rank columns and choose between One, OneOfTwo and
        // OneOfThree.
        return n;
    }

    /// <summary>The class mask for two words, when one is the other with extra bits set.</summary>
    public static bool TryMask(T a, T b, out T mask)
        => Mask(a, b, b, out mask);

    /// <summary>
    /// Offset of the first match of the needle at or after from, -1 if none.
    /// </summary>
    public int IndexOf(ReadOnlySpan<T> input, int from)
    {
        // A match needs n words, so the last possible start is input.Length - n; a negative last
        // means the input is shorter than the needle.
        int n = Length;
        int last = input.Length - n;
        // When from is past last no start fits, which also guards the slices below.
        if (from > last)
        {
            return -1;
        }

        switch (mode)
        {
            case Mode.One:
            case Mode.OneOfTwo:
            case Mode.OneOfThree:
                // The head words run through the runtime's vectorized single-word
                // search; each hit verifies the rest of the row.
                int o = o1;
                // Searching from from + o means the head of a match starting at from lines up with
                // the first word examined.
                int at = from + o;
                while (true)
                {
                    // The end is cut by n - 1 - o words so that every head hit leaves room for the
                    // rest of the row. Example: length 10, n = 3, o = 1, from = 0 gives at = 1 and
                    // a tail of 8 words, so the latest hit is 1 + 7 - 1 = 7, which is last.
                    ReadOnlySpan<T> tail = input.Slice(at, input.Length - at - (n - 1 - o));
                    int j = mode == Mode.One
                        ? tail.IndexOf(a1)
                        : mode == Mode.OneOfTwo
                            ? tail.IndexOfAny(a1, b1)
                            : tail.IndexOfAny(a1, b1, c1);
                    if (j < 0)
                    {
                        return -1;
                    }

                    // Moves back by o from the head position to the needle's start.
                    int hit = at + j - o;
                    // A one-word needle is fully matched by its head, so Verify is skipped.
                    if (n == 1 || Verify(input, hit))
                    {
                        return hit;
                    }

                    // Resumes just after the rejected head word so the same hit is not found
                    // again.
                    at += j + 1;
                }

            case Mode.Two:
            case Mode.Three:
            case Mode.TwoFolded:
            case Mode.ThreeFolded:
                // The head words have been checked but not the rest of the row, so Scan verifies
                // each candidate.
                return Scan(input, from, last);

            case Mode.Pair:
                return ScanPair(input, from, last);

            case Mode.Span:
                if (spanString != null)
                {
                    // The ushort input reinterprets as chars to match the string set built in the
                    // constructor.
                    int pos = MemoryExtensions.IndexOfAny(
                        MemoryMarshal.Cast<T, char>(input.Slice(from)), spanString);
                    return pos < 0 ? -1 : from + pos;
                }

                // Exact needles and the empty needle use the runtime's subsequence search.
                int sub = input.Slice(from).IndexOf(rows[0]);
                return sub < 0 ? -1 : from + sub;

            default:
                // Reached with mode None, which the early returns in the constructor leave behind;
                // CanSearch reports it.
                throw new InvalidOperationException("The needle cannot search.");
        }
    }

    /// <summary>Whether <c>IndexOf</c> walks a single head word.</summary>
    public bool SearchesOneUnit => mode == Mode.One;

    /// <summary>Whether the needle prefers the engine's string search.</summary>
    public bool PrefersStringSearch => prefersString;

    /// <summary>Whether the needle matches in full at pos.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Verify(ReadOnlySpan<T> input, int pos)
    {
        int n = Length;
        if (exact)
        {
            // Slices n words from pos, so the caller must keep pos + n within the input, as every
            // search path does through last.
            return input.Slice(pos, n).SequenceEqual(rows[0]);
        }

        return VerifyForms(input, pos);
    }

    /// <summary>
    /// Verifies a non-exact needle: by its case-folded form, by its per-position
    /// word sets, or segment by segment against the rows.
    /// </summary>
    private bool VerifyForms(ReadOnlySpan<T> input, int pos)
    {
        // Each position passes when the input word OR'd with its pass bit equals the stored lower
        // form; a zero pass bit means an exact compare.
        if (foldLower is T[] lower)
        {
            // MakeFold sets both arrays or neither, so the mask exists whenever lower does.
            T[] mask = foldMask!;
            ReadOnlySpan<T> region = input.Slice(pos, lower.Length);
            for (int j = 0; j < lower.Length; j++)
            {
                if ((Unit(region[j]) | Unit(mask[j])) != Unit(lower[j]))
                {
                    return false;
                }
            }

            return true;
        }

        // The unit arrays hold every distinct word of each column, so this per-position test
        // accepts exactly the combinations the rows allow there.
        if (unitA is T[] ua)
        {
            T[] ub = unitB!, uc = unitC!;
            ReadOnlySpan<T> region = input.Slice(pos, ua.Length);
            for (int j = 0; j < ua.Length; j++)
            {
                T u = region[j];
                // Repeated entries in the unit arrays only repeat a test, so columns with one or
                // two words need no special case.
                if (!u.Equals(ua[j]) && !u.Equals(ub[j]) && !u.Equals(uc[j]))
                {
                    return false;
                }
            }

            return true;
        }

        // Each segment matches when any row matches it there.
        T[][] classRows = rows;
        int[] segs = starts;
        // Each segment is tried against all rows and must match at least one; rows may differ from
        // segment to segment.
        for (int s = 0; s < segs.Length - 1; s++)
        {
            int origin = segs[s];
            int runLength = segs[s + 1] - origin;
            ReadOnlySpan<T> region = input.Slice(pos + origin, runLength);
            bool matched = false;
            foreach (T[] row in classRows)
            {
                if (region.SequenceEqual(row.AsSpan(origin, runLength)))
                {
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                return false;
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Unit(T u)
    {
        // Widens the word to an int: the value of a byte, or of a ushort for any other T.
        return typeof(T) == typeof(byte)
            ? Unsafe.As<T, byte>(ref u)
            : Unsafe.As<T, ushort>(ref u);
    }

    /// <summary>
    /// Applies an OR-mask to a word, as in the vector targets a | m.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T Or(T u, T mask) => FromUnit(Unit(u) | Unit(mask));

    /// <summary>
    /// Inverse of Unit: narrows an int back into T, truncating to the low byte or the low 16 bits.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T FromUnit(int v)
    {
        if (typeof(T) == typeof(byte))
        {
            byte b = (byte)v;
            return Unsafe.As<byte, T>(ref b);
        }

        ushort s = (ushort)v;
        return Unsafe.As<ushort, T>(ref s);
    }

    /// <summary>
    /// The needle's case-folded form: per position, the lower-case word and a
    /// pass mask of 0x20 where the rows differ only in ASCII letter case. Null
    /// when the primary row has a non-ASCII word or the rows differ otherwise.
    /// </summary>
    private void MakeFold(out T[]? lower, out T[]? mask)
    {
        // Both outputs start null so that an early return signals that no fold applies.
        lower = null;
        mask = null;
        T[][] rows = this.rows;
        int n = Length;
        T[] lowerValues = new T[n];
        T[] maskValues = new T[n];
        for (int j = 0; j < n; j++)
        {
            // The primary row sets the expected word at each position; other rows must equal it or
            // be its ASCII case partner.
            int a = Unit(rows[0][j]);
            if (a >= 128)
            {
                return;
            }

            int l = a;
            int passBits = 0;
            foreach (T[] row in rows)
            {
                int u = Unit(row[j]);
                if (u != a)
                {
                    // Accepts only the other case of an ASCII letter, 32 apart; a digit or
                    // punctuation difference ends the fold.
                    if (!((a >= 'a' && a <= 'z' && u == a - 32) ||
                          (a >= 'A' && a <= 'Z' && u == a + 32)))
                    {
                        return;
                    }

                    // The lower-case form always has 0x20 set. Example: rows "ab" and "Ab" store
                    // 0x61 with pass 0x20 at position 0, so input 'A' | 0x20 = 0x61 passes.
                    l = a | 0x20;
                    passBits = 0x20;
                }
            }

            // Positions where all rows agree keep their word with pass 0, so they compare exactly.
            lowerValues[j] = FromUnit(l);
            maskValues[j] = FromUnit(passBits);
        }

        lower = lowerValues;
        mask = maskValues;
    }

    /// <summary>
    /// The column with the lowest share, other than not1 and not2, holding at
    /// most three distinct words and a finite share. Returns -1 when none does.
    /// </summary>
    private static int Rarest(int[] shares, int[] counts, int not1, int not2)
    {
        // Ties keep the lowest column index, because only a strictly smaller score replaces best.
        int best = -1;

        for (int column = 0; column < shares.Length; column++)
        {
            // Columns with four distinct words are skipped because the head compares hold three
            // words at most.
            if (column != not1 && column != not2 && counts[column] <= MaxRows - 1 && shares[column] != int.MaxValue)
            {
                if (best < 0 || shares[column] < shares[best])
                {
                    best = column;
                }
            }
        }

        return best;
    }

    private void ValuesAt(int j, out T first, out T second, out T third)
    {
        T[][] rows = this.rows;
        // The primary row's word comes first, with repeats filling second and third until more
        // distinct words appear.
        first = rows[0][j];
        second = first;
        third = first;
        int distinct = 1;
        for (int row = 1; row < rows.Length; row++)
        {
            T u = rows[row][j];
            // A fourth distinct word would overwrite third; callers only use columns with at most
            // three, through Rarest or the widest < MaxRows check.
            if (!u.Equals(first) && !u.Equals(second) && !u.Equals(third))
            {
                if (distinct == 1)
                {
                    second = u;
                    third = u;
                }
                else
                {
                    third = u;
                }

                distinct++;
            }
        }
    }

    // The packed path narrows two 16-unit loads per head into one 32-byte
    // compare; the wider and narrower vector paths follow, then a scalar tail.
    private int Scan(ReadOnlySpan<T> input, int from, int last)
    {
        // Each stage loads at offsets up to at + o + Count - 1, and lastVector keeps that within
        // last + o, below input.Length, so the unchecked loads stay in bounds.
        ref T origin = ref MemoryMarshal.GetReference(input);
        int at = from;

        // Only needles flagged packable reach this stage, so T is ushort here and the
        // reinterpretation below holds.
        if (packable && Avx2.IsSupported)
        {
            // Each iteration covers 32 starts, reading 32 ushort words per head as two 16-word
            // loads.
            int lastVector = last - Vector256<byte>.Count + 1;
            while (at <= lastVector)
            {
                // Returns the block that produced candidates, or the first start past lastVector
                // when none did.
                at = FindPacked(ref Unsafe.As<T, ushort>(ref origin), at, lastVector, out uint packed);
                if (packed == 0)
                {
                    // No candidates remained in the vector range, so the next stage resumes from
                    // at, past every start this stage covered.
                    break;
                }

                // Each set bit k marks a candidate start at + k. The lowest bit is taken first so
                // the earliest match wins, and packed &= packed - 1 clears that bit.
                do
                {
                    int hit = at + BitOperations.TrailingZeroCount(packed);
                    if (Verify(input, hit))
                    {
                        return hit;
                    }

                    packed &= packed - 1;
                }
                while (packed != 0);
                // Every candidate in this block failed, so the scan continues with the next 32
                // starts.
                at += Vector256<byte>.Count;
            }
        }

        if (Vector256.IsHardwareAccelerated)
        {
            // Vector256<T>.Count is 32 for byte and 16 for ushort, so the mask uses that many low
            // bits.
            int lastVector = last - Vector256<T>.Count + 1;
            while (at <= lastVector)
            {
                at = Find256(ref origin, at, lastVector, out uint mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    int hit = at + BitOperations.TrailingZeroCount(mask);
                    if (Verify(input, hit))
                    {
                        return hit;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);
                at += Vector256<T>.Count;
            }
        }

        // Picks up whatever starts the 256-bit stage left, in blocks too short for it.
        if (Vector128.IsHardwareAccelerated)
        {
            int lastVector = last - Vector128<T>.Count + 1;
            while (at <= lastVector)
            {
                at = Find128(ref origin, at, lastVector, out uint mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    int hit = at + BitOperations.TrailingZeroCount(mask);
                    if (Verify(input, hit))
                    {
                        return hit;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);
                at += Vector128<T>.Count;
            }
        }

        while (at <= last)
        {
            // Test checks only the heads; Verify confirms the rest of the row.
            if (Test(ref Unsafe.Add(ref origin, at)) && Verify(input, at))
            {
                return at;
            }

            at++;
        }

        return -1;
    }

    /// <summary>The byte-plane masked scan over two or three heads.</summary>
    private int FindPacked(ref ushort s, int i, int lastVector, out uint mask)
    {
        // The targets and pass masks are byte-wide; packable guaranteed each fits below 256.
        var target1 = Vector256.Create((byte)(Unit(a1) | Unit(m1)));
        var target2 = Vector256.Create((byte)(Unit(a2) | Unit(m2)));
        var target3 = Vector256.Create((byte)(Unit(a3) | Unit(m3)));
        var pass1 = Vector256.Create((byte)Unit(m1));
        var pass2 = Vector256.Create((byte)Unit(m2));
        var pass3 = Vector256.Create((byte)Unit(m3));

        // The two-head kernel runs for TwoFolded and the three-head kernel otherwise, since only
        // the two folded modes can be packable.
        return mode == Mode.TwoFolded
            ? FindTwoMaskedPacked(ref s, i, lastVector, o1, o2, target1, target2, pass1, pass2, out mask)
            : FindThreeMaskedPacked(ref s, i, lastVector, o1, o2, o3, target1, target2, target3, pass1, pass2, pass3, out mask);
    }

    /// <summary>Two masked heads over byte-narrowed units.</summary>
    private static int FindTwoMaskedPacked(
        ref ushort s,
        int i,
        int lastVector,
        int o1,
        int o2,
        Vector256<byte> u1,
        Vector256<byte> u2,
        Vector256<byte> m1,
        Vector256<byte> m2,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector256<byte>.Count)
        {
            ref ushort at = ref Unsafe.Add(ref s, i);
            // Two 16-word loads cover starts at i to i + 31 for this head, and after narrowing one
            // byte compare tests all 32.
            Vector256<byte> c1 = Vector256.Equals(Pack(Vector256.LoadUnsafe(in at, (nuint)o1), Vector256.LoadUnsafe(in at, (nuint)(o1 + Vector256<ushort>.Count))) | m1, u1);
            Vector256<byte> c2 = Vector256.Equals(Pack(Vector256.LoadUnsafe(in at, (nuint)o2), Vector256.LoadUnsafe(in at, (nuint)(o2 + Vector256<ushort>.Count))) | m2, u2);

            Vector256<byte> probe = c1 & c2;
            if (probe != Vector256<byte>.Zero)
            {
                // The narrowed bytes come out in lane order, so the mask is reordered before bit k
                // can mean start i + k.
                mask = Unpack(probe.ExtractMostSignificantBits());
                return i;
            }
        }

        mask = 0;
        return i;
    }

    /// <summary>Three masked heads over byte-narrowed units.</summary>
    private static int FindThreeMaskedPacked(
        ref ushort s,
        int i,
        int lastVector,
        int o1,
        int o2,
        int o3,
        Vector256<byte> u1,
        Vector256<byte> u2,
        Vector256<byte> u3,
        Vector256<byte> m1,
        Vector256<byte> m2,
        Vector256<byte> m3,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector256<byte>.Count)
        {
            ref ushort at = ref Unsafe.Add(ref s, i);
            Vector256<byte> c1 = Vector256.Equals(Pack(Vector256.LoadUnsafe(in at, (nuint)o1), Vector256.LoadUnsafe(in at, (nuint)(o1 + Vector256<ushort>.Count))) | m1, u1);
            Vector256<byte> c2 = Vector256.Equals(Pack(Vector256.LoadUnsafe(in at, (nuint)o2), Vector256.LoadUnsafe(in at, (nuint)(o2 + Vector256<ushort>.Count))) | m2, u2);

            Vector256<byte> probe = c1 & c2;
            if (probe != Vector256<byte>.Zero)
            {
                // The third head is loaded and compared only when the first two leave candidates,
                // which skips most blocks.
                Vector256<byte> c3 = Vector256.Equals(Pack(Vector256.LoadUnsafe(in at, (nuint)o3), Vector256.LoadUnsafe(in at, (nuint)(o3 + Vector256<ushort>.Count))) | m3, u3);
                probe &= c3;
                if (probe != Vector256<byte>.Zero)
                {
                    mask = Unpack(probe.ExtractMostSignificantBits());
                    return i;
                }
            }
        }

        mask = 0;
        return i;
    }

    /// <summary>
    /// Narrows two 16-unit vectors into 32 bytes. The packing interleaves them
    /// per 128-bit lane; <see cref="Unpack"/> restores sequential order on the mask.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<byte> Pack(Vector256<ushort> a, Vector256<ushort> b)
        => Avx2.PackUnsignedSaturate(a.AsInt16(), b.AsInt16());

    /// <summary>
    /// Bytes 8 to 15 of the packed mask hold words 16 to 23 and bytes 16 to 23 hold words 8 to 15,
    /// so those two groups are swapped while the outer groups stay.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Unpack(uint m)
        => (m & 0xFF0000FFu) | ((m & 0x0000FF00u) << 8) | ((m & 0x00FF0000u) >> 8);

    /// <summary>
    /// The pair search: the two adjacent words at the lower head offset locate
    /// candidates, and each candidate is verified in full.
    /// </summary>
    private int ScanPair(ReadOnlySpan<T> input, int from, int last)
    {
        // Pair mode exists only for byte needles, so the input is addressed as bytes.
        ref byte origin = ref Unsafe.As<T, byte>(ref MemoryMarshal.GetReference(input));
        // The pair starts at the lower of the two head offsets, and the word at offset + 1 must lie
        // inside the row.
        int offset = Math.Min(o1, o2);
        // Built so the word at offset is the low byte and the word after it the high byte.
        ushort pair = (ushort)(Unit(rows[0][offset]) | (Unit(rows[0][offset + 1]) << 8));
        int at = from;

        if (Vector256.IsHardwareAccelerated)
        {
            int lastVector = last - Vector256<byte>.Count + 1;
            var word = Vector256.Create(pair);
            while (at <= lastVector)
            {
                // The same pair vector fills every pattern argument, since only one pair is
                // searched for.
                at = PairSearch.Find256(ref origin, at, lastVector, offset, word, word, word, word, word, word, out uint mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    int hit = at + BitOperations.TrailingZeroCount(mask);
                    if (Verify(input, hit))
                    {
                        return hit;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);
                // Every candidate in this block failed, so the next 32 starts follow.
                at += Vector256<byte>.Count;
            }
        }

        if (Vector128.IsHardwareAccelerated)
        {
            int limit = last - Vector128<byte>.Count + 1;
            var word = Vector128.Create(pair);
            while (at <= limit)
            {
                at = PairSearch.Find128(ref origin, at, limit, offset, word, word, word, word, word, word, out uint mask);
                if (mask == 0)
                {
                    break;
                }

                do
                {
                    int hit = at + BitOperations.TrailingZeroCount(mask);
                    if (Verify(input, hit))
                    {
                        return hit;
                    }

                    mask &= mask - 1;
                }
                while (mask != 0);
                at += Vector128<byte>.Count;
            }
        }

        // The scalar tail has no head filter and verifies each remaining start in full.
        while (at <= last)
        {
            if (Verify(input, at))
            {
                return at;
            }

            at++;
        }

        return -1;
    }

    private bool Test(ref T cur)
    {
        // Both heads are read on every call, since heads is computed before the mode check.
        T u1 = Unsafe.Add(ref cur, o1);
        T u2 = Unsafe.Add(ref cur, o2);
        bool heads = (u1.Equals(a1) || u1.Equals(b1) || u1.Equals(c1)) &&
            (u2.Equals(a2) || u2.Equals(b2) || u2.Equals(c2));
        // Two-head modes stop here; o3 is read only for three-head modes once both heads match.
        if (!heads || mode == Mode.Two || mode == Mode.TwoFolded)
        {
            return heads;
        }

        T u3 = Unsafe.Add(ref cur, o3);
        return u3.Equals(a3) || u3.Equals(b3) || u3.Equals(c3);
    }

    private int Find256(ref T s, int i, int lastVector, out uint mask)
    {
        // The masked kernels need a mask for every head; when any Mask call failed, the folded
        // kernels compare each head with its three words instead.
        switch (mode)
        {
            case Mode.Two:
                // Unfolded modes have one word per head, so a single equality per head suffices.
                return FindTwo256(ref s, i, lastVector, o1, o2, Vector256.Create(a1), Vector256.Create(a2), out mask);
            case Mode.Three:
                return FindThree256(ref s, i, lastVector, o1, o2, o3, Vector256.Create(a1), Vector256.Create(a2), Vector256.Create(a3), out mask);
            case Mode.TwoFolded:
                return masked
                    ? FindTwoMasked256(
                        ref s,
                        i,
                        lastVector,
                        o1,
                        o2,
                        Vector256.Create(Or(a1, m1)),
                        Vector256.Create(Or(a2, m2)),
                        Vector256.Create(m1),
                        Vector256.Create(m2),
                        out mask)
                    : FindTwoFolded256(ref s, i, lastVector, o1, o2, Vector256.Create(a1), Vector256.Create(b1), Vector256.Create(c1), Vector256.Create(a2), Vector256.Create(b2), Vector256.Create(c2), out mask);
            default:
                return masked
                    ? FindThreeMasked256(
                        ref s,
                        i,
                        lastVector,
                        o1,
                        o2,
                        o3,
                        Vector256.Create(Or(a1, m1)),
                        Vector256.Create(Or(a2, m2)),
                        Vector256.Create(Or(a3, m3)),
                        Vector256.Create(m1),
                        Vector256.Create(m2),
                        Vector256.Create(m3),
                        out mask)
                    : FindThreeFolded256(ref s, i, lastVector, o1, o2, o3, Vector256.Create(a1), Vector256.Create(b1), Vector256.Create(c1), Vector256.Create(a2), Vector256.Create(b2), Vector256.Create(c2), Vector256.Create(a3), Vector256.Create(b3), Vector256.Create(c3), out mask);
        }
    }

    private int Find128(ref T s, int i, int lastVector, out uint mask)
    {
        // Same dispatch as Find256 at 128-bit width, used for starts the wider stage left or when
        // 256-bit vectors are not accelerated.
        switch (mode)
        {
            case Mode.Two:
                return FindTwo128(ref s, i, lastVector, o1, o2, Vector128.Create(a1), Vector128.Create(a2), out mask);
            case Mode.Three:
                return FindThree128(ref s, i, lastVector, o1, o2, o3, Vector128.Create(a1), Vector128.Create(a2), Vector128.Create(a3), out mask);
            case Mode.TwoFolded:
                return masked
                    ? FindTwoMasked128(
                        ref s,
                        i,
                        lastVector,
                        o1,
                        o2,
                        Vector128.Create(Or(a1, m1)),
                        Vector128.Create(Or(a2, m2)),
                        Vector128.Create(m1),
                        Vector128.Create(m2),
                        out mask)
                    : FindTwoFolded128(ref s, i, lastVector, o1, o2, Vector128.Create(a1), Vector128.Create(b1), Vector128.Create(c1), Vector128.Create(a2), Vector128.Create(b2), Vector128.Create(c2), out mask);
            default:
                return masked
                    ? FindThreeMasked128(
                        ref s,
                        i,
                        lastVector,
                        o1,
                        o2,
                        o3,
                        Vector128.Create(Or(a1, m1)),
                        Vector128.Create(Or(a2, m2)),
                        Vector128.Create(Or(a3, m3)),
                        Vector128.Create(m1),
                        Vector128.Create(m2),
                        Vector128.Create(m3),
                        out mask)
                    : FindThreeFolded128(ref s, i, lastVector, o1, o2, o3, Vector128.Create(a1), Vector128.Create(b1), Vector128.Create(c1), Vector128.Create(a2), Vector128.Create(b2), Vector128.Create(c2), Vector128.Create(a3), Vector128.Create(b3), Vector128.Create(c3), out mask);
        }
    }

    private static int FindTwo256(ref T s, int i, int lastVector, int o1, int o2, Vector256<T> v1, Vector256<T> v2, out uint mask)
    {
        for (; i <= lastVector; i += Vector256<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            // Each compare yields all-ones in lanes whose word matches, and ANDing keeps starts
            // where both heads match.
            Vector256<T> probe = Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o1), v1) &
                Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o2), v2);
            if (probe != Vector256<T>.Zero)
            {
                // Bit k of the mask marks the candidate start i + k.
                mask = probe.ExtractMostSignificantBits();
                return i;
            }
        }

        // A zero mask tells Scan the stage reached its end with no candidate; i is then past
        // lastVector.
        mask = 0;
        return i;
    }

    private static int FindThree256(ref T s, int i, int lastVector, int o1, int o2, int o3, Vector256<T> v1, Vector256<T> v2, Vector256<T> v3, out uint mask)
    {
        for (; i <= lastVector; i += Vector256<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            Vector256<T> probe = Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o1), v1) &
                Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o2), v2);
            if (probe != Vector256<T>.Zero)
            {
                // The third compare runs only on blocks that pass the first two heads.
                probe &= Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o3), v3);
                if (probe != Vector256<T>.Zero)
                {
                    mask = probe.ExtractMostSignificantBits();
                    return i;
                }
            }
        }

        mask = 0;
        return i;
    }

    private static int FindTwoMasked256(
        ref T s,
        int i,
        int lastVector,
        int o1,
        int o2,
        Vector256<T> u1,
        Vector256<T> u2,
        Vector256<T> m1,
        Vector256<T> m2,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector256<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            // OR'ing the mask sets the bits in which the head's two words differ, so both words
            // compare equal to the target. With mask 0 this is a plain equality.
            Vector256<T> probe = Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o1) | m1, u1) &
                Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o2) | m2, u2);
            if (probe != Vector256<T>.Zero)
            {
                mask = probe.ExtractMostSignificantBits();
                return i;
            }
        }

        mask = 0;
        return i;
    }

    private static int FindThreeMasked256(
        ref T s,
        int i,
        int lastVector,
        int o1,
        int o2,
        int o3,
        Vector256<T> u1,
        Vector256<T> u2,
        Vector256<T> u3,
        Vector256<T> m1,
        Vector256<T> m2,
        Vector256<T> m3,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector256<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            Vector256<T> probe = Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o1) | m1, u1) &
                Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o2) | m2, u2);
            if (probe != Vector256<T>.Zero)
            {
                probe &= Vector256.Equals(Vector256.LoadUnsafe(in at, (nuint)o3) | m3, u3);
                if (probe != Vector256<T>.Zero)
                {
                    mask = probe.ExtractMostSignificantBits();
                    return i;
                }
            }
        }

        mask = 0;
        return i;
    }

    private static int FindTwoFolded256(ref T s, int i, int lastVector, int o1, int o2, Vector256<T> a1, Vector256<T> b1, Vector256<T> c1, Vector256<T> a2, Vector256<T> b2, Vector256<T> c2, out uint mask)
    {
        for (; i <= lastVector; i += Vector256<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            Vector256<T> v1 = Vector256.LoadUnsafe(in at, (nuint)o1);
            Vector256<T> v2 = Vector256.LoadUnsafe(in at, (nuint)o2);
            // Up to three compares per head are OR'd, each word set matching the a, b, c values
            // from ValuesAt.
            Vector256<T> probe = (Vector256.Equals(v1, a1) | Vector256.Equals(v1, b1) | Vector256.Equals(v1, c1)) &
                (Vector256.Equals(v2, a2) | Vector256.Equals(v2, b2) | Vector256.Equals(v2, c2));
            if (probe != Vector256<T>.Zero)
            {
                mask = probe.ExtractMostSignificantBits();
                return i;
            }
        }

        mask = 0;
        return i;
    }

    private static int FindThreeFolded256(ref T s, int i, int lastVector, int o1, int o2, int o3, Vector256<T> a1, Vector256<T> b1, Vector256<T> c1, Vector256<T> a2, Vector256<T> b2, Vector256<T> c2, Vector256<T> a3, Vector256<T> b3, Vector256<T> c3, out uint mask)
    {
        for (; i <= lastVector; i += Vector256<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            Vector256<T> v1 = Vector256.LoadUnsafe(in at, (nuint)o1);
            Vector256<T> v2 = Vector256.LoadUnsafe(in at, (nuint)o2);
            Vector256<T> probe = (Vector256.Equals(v1, a1) | Vector256.Equals(v1, b1) | Vector256.Equals(v1, c1)) &
                (Vector256.Equals(v2, a2) | Vector256.Equals(v2, b2) | Vector256.Equals(v2, c2));
            if (probe != Vector256<T>.Zero)
            {
                // The third head's load and compares are deferred until the first two leave a
                // candidate.
                Vector256<T> v3 = Vector256.LoadUnsafe(in at, (nuint)o3);
                probe &= Vector256.Equals(v3, a3) | Vector256.Equals(v3, b3) | Vector256.Equals(v3, c3);
                if (probe != Vector256<T>.Zero)
                {
                    mask = probe.ExtractMostSignificantBits();
                    return i;
                }
            }
        }

        mask = 0;
        return i;
    }

    private static int FindTwo128(ref T s, int i, int lastVector, int o1, int o2, Vector128<T> v1, Vector128<T> v2, out uint mask)
    {
        for (; i <= lastVector; i += Vector128<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            // Same two-head compare as the 256-bit kernel, covering Vector128<T>.Count starts per
            // step.
            Vector128<T> probe = Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o1), v1) &
                Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o2), v2);
            if (probe != Vector128<T>.Zero)
            {
                mask = probe.ExtractMostSignificantBits();
                return i;
            }
        }

        mask = 0;
        return i;
    }

    private static int FindThree128(ref T s, int i, int lastVector, int o1, int o2, int o3, Vector128<T> v1, Vector128<T> v2, Vector128<T> v3, out uint mask)
    {
        for (; i <= lastVector; i += Vector128<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            Vector128<T> probe = Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o1), v1) &
                Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o2), v2);
            if (probe != Vector128<T>.Zero)
            {
                // Narrows the candidates by the third head only when the first two match.
                probe &= Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o3), v3);
                if (probe != Vector128<T>.Zero)
                {
                    mask = probe.ExtractMostSignificantBits();
                    return i;
                }
            }
        }

        mask = 0;
        return i;
    }

    private static int FindTwoMasked128(
        ref T s,
        int i,
        int lastVector,
        int o1,
        int o2,
        Vector128<T> u1,
        Vector128<T> u2,
        Vector128<T> m1,
        Vector128<T> m2,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector128<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            // Masked compare as in the 256-bit form: the input OR'd with each head's mask is
            // compared with that head's target word.
            Vector128<T> probe = Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o1) | m1, u1) &
                Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o2) | m2, u2);
            if (probe != Vector128<T>.Zero)
            {
                mask = probe.ExtractMostSignificantBits();
                return i;
            }
        }

        mask = 0;
        return i;
    }

    private static int FindThreeMasked128(
        ref T s,
        int i,
        int lastVector,
        int o1,
        int o2,
        int o3,
        Vector128<T> u1,
        Vector128<T> u2,
        Vector128<T> u3,
        Vector128<T> m1,
        Vector128<T> m2,
        Vector128<T> m3,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector128<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            Vector128<T> probe = Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o1) | m1, u1) &
                Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o2) | m2, u2);
            if (probe != Vector128<T>.Zero)
            {
                probe &= Vector128.Equals(Vector128.LoadUnsafe(in at, (nuint)o3) | m3, u3);
                if (probe != Vector128<T>.Zero)
                {
                    mask = probe.ExtractMostSignificantBits();
                    return i;
                }
            }
        }

        mask = 0;
        return i;
    }

    private static int FindTwoFolded128(ref T s, int i, int lastVector, int o1, int o2, Vector128<T> a1, Vector128<T> b1, Vector128<T> c1, Vector128<T> a2, Vector128<T> b2, Vector128<T> c2, out uint mask)
    {
        for (; i <= lastVector; i += Vector128<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            Vector128<T> v1 = Vector128.LoadUnsafe(in at, (nuint)o1);
            Vector128<T> v2 = Vector128.LoadUnsafe(in at, (nuint)o2);
            // Each head passes when its word equals any of its three values.
            Vector128<T> probe = (Vector128.Equals(v1, a1) | Vector128.Equals(v1, b1) | Vector128.Equals(v1, c1)) &
                (Vector128.Equals(v2, a2) | Vector128.Equals(v2, b2) | Vector128.Equals(v2, c2));
            if (probe != Vector128<T>.Zero)
            {
                mask = probe.ExtractMostSignificantBits();
                return i;
            }
        }

        mask = 0;
        return i;
    }

    private static int FindThreeFolded128(ref T s, int i, int lastVector, int o1, int o2, int o3, Vector128<T> a1, Vector128<T> b1, Vector128<T> c1, Vector128<T> a2, Vector128<T> b2, Vector128<T> c2, Vector128<T> a3, Vector128<T> b3, Vector128<T> c3, out uint mask)
    {
        for (; i <= lastVector; i += Vector128<T>.Count)
        {
            ref T at = ref Unsafe.Add(ref s, i);
            Vector128<T> v1 = Vector128.LoadUnsafe(in at, (nuint)o1);
            Vector128<T> v2 = Vector128.LoadUnsafe(in at, (nuint)o2);
            Vector128<T> probe = (Vector128.Equals(v1, a1) | Vector128.Equals(v1, b1) | Vector128.Equals(v1, c1)) &
                (Vector128.Equals(v2, a2) | Vector128.Equals(v2, b2) | Vector128.Equals(v2, c2));
            if (probe != Vector128<T>.Zero)
            {
                Vector128<T> v3 = Vector128.LoadUnsafe(in at, (nuint)o3);
                // The third head's word set is tested only for blocks that passed the first two.
                probe &= Vector128.Equals(v3, a3) | Vector128.Equals(v3, b3) | Vector128.Equals(v3, c3);
                if (probe != Vector128<T>.Zero)
                {
                    mask = probe.ExtractMostSignificantBits();
                    return i;
                }
            }
        }

        mask = 0;
        return i;
    }

    /// <summary>A needle's search plan at its chosen heads; None never survives construction.</summary>
    private enum Mode
    {
        /// <summary>
        /// Left by constructor exits that find no head, and IndexOf throws on it.
        /// </summary>
        None,
        /// <summary>
        /// One head with a single word, searched with span IndexOf.
        /// </summary>
        One,
        OneOfTwo,
        OneOfThree,
        /// <summary>
        /// Two or three heads each holding one word, tested by plain vector equality.
        /// </summary>
        Two,
        Three,
        /// <summary>
        /// Some head holds two or three words, tested with OR-masks or per-word compares.
        /// </summary>
        TwoFolded,
        ThreeFolded,
        /// <summary>
        /// Whole-row search through the string set or span IndexOf, with no head filter.
        /// </summary>
        Span,
        /// <summary>
        /// Byte needles whose two best heads are adjacent single words, searched as one two-byte
        /// pair.
        /// </summary>
        Pair,
    }
}
