namespace Corvus.Ecma262.RegularExpressions
{

using System;



/// <summary>
/// Character range sets and their set algebra for the ECMAScript RegularExpression engine
/// (ECMA-262 §22.2), together with a per-thread step counter.
/// </summary>
/// <remarks>
/// <para>
/// A set is an array of ascending, disjoint, inclusive range pairs (<c>lo</c>, <c>hi</c>) of
/// code points.
/// </para>
/// <para>
/// The thread-static step counter gives callers a budget test: each set operation adds steps
/// proportional to its work, and a caller can take the count to decide whether a match has run
/// too long.
/// </para>
/// </remarks>
internal static class EcmaRegexUnicode
{

    /// <summary>
    /// The largest Unicode scalar value — the default upper bound of the complements.
    /// </summary>
    public const int Max = 0x10FFFF;

    /// <summary>
    /// The steps spent on this thread since the count was last taken.
    /// </summary>
    /// <remarks>
    /// Thread-static, so no two concurrent match attempts share a count.
    /// </remarks>
    [ThreadStatic]
    private static long steps;



    /// <summary>
    /// Takes the step count — returns its value and resets it, so a match can start from zero.
    /// </summary>
    public static long TakeSteps()
    {
        long taken = steps;
        steps = 0;
        return taken;
    }



    /// <summary>
    /// Adds steps to the budget count.
    /// </summary>
    public static void Spend(long taken)
    {
        steps += taken;
    }



    /// <summary>
    /// Sorts <paramref name="pairs"/>'s first <paramref name="count"/> ints into ascending,
    /// merged range pairs — and returns them sized to the merged set.
    /// </summary>
    public static int[] SetOf(int[] pairs, int count)
    {
        int ranges = count / 2;
        steps += 1 + ranges / 2;
        long[] boundaries = new long[ranges];
        for (int i = 0; i < ranges; i++)
        {
            // Packs lo into the high 32 bits and hi as unsigned into the low 32, so sorting the
            // longs orders the pairs by lo, then hi. Code points are never negative, so the signed
            // sort keeps that order.
            boundaries[i] = ((long)pairs[2 * i] << 32) | (uint)pairs[(2 * i) + 1];
        }

        Array.Sort(boundaries);
        // The output can never hold more ints than the input, so count is enough. An odd count
        // drops its last int, so the array is resized whenever the merged length differs.
        int[] merged = new int[count];
        int pairCount = 0;
        foreach (long boundary in boundaries)
        {
            int lo = (int)(boundary >> 32);
            int hi = (int)boundary;
            // A range that overlaps the last merged one or touches it (lo equals its hi + 1) joins
            // it. For example, 0x41..0x5A and 0x5B..0x60 become 0x41..0x60.
            if (pairCount > 0 && lo <= merged[pairCount - 1] + 1)
            {
                // The earlier range can already reach past this one, so hi only ever grows.
                if (hi > merged[pairCount - 1]) merged[pairCount - 1] = hi;
            }
            else
            {
                merged[pairCount++] = lo;
                merged[pairCount++] = hi;
            }
        }

        if (pairCount != count) Array.Resize(ref merged, pairCount);
        return merged;
    }



    /// <summary>
    /// Computes the complement of <paramref name="set"/> up to <paramref name="max"/>.
    /// </summary>
    public static int[] Complement(int[] set, int max = Max)
    {
        steps += 1 + (set.Length / 32);
        // Each input range can split off at most one gap before it, and one more gap follows the
        // last range. That is at most Length + 2 ints.
        int[] complement = new int[set.Length + 2];
        int complementCount = 0;
        int current = 0;
        // Ranges that start above max are left out of the gaps. Ranges that start at or below max
        // still move current past their hi.
        for (int i = 0; i < set.Length && set[i] <= max; i += 2)
        {
            if (set[i] > current)
            {
                complement[complementCount++] = current;
                complement[complementCount++] = set[i] - 1;
            }

            // If hi is 0x10FFFF, current becomes 0x110000, which is above the default max, so no
            // trailing range is added.
            current = set[i + 1] + 1;
        }

        if (current <= max)
        {
            complement[complementCount++] = current;
            complement[complementCount++] = max;
        }

        Array.Resize(ref complement, complementCount);
        return complement;
    }



    /// <summary>
    /// Computes the union of two sets.
    /// </summary>
    public static int[] Union(int[] a, int[] b)
    {
        // Returns the other array as it is rather than a copy, so callers must not change the
        // result in place.
        if (a.Length == 0) return b;
        if (b.Length == 0) return a;
        int[] joined = new int[a.Length + b.Length];
        Array.Copy(a, joined, a.Length);
        Array.Copy(b, 0, joined, a.Length, b.Length);
        return SetOf(joined, joined.Length);
    }



    /// <summary>
    /// Computes the intersection of two sets.
    /// </summary>
    public static int[] Intersect(int[] a, int[] b)
    {
        if (a.Length == 0 || b.Length == 0) return [];
        steps += 1 + ((a.Length + b.Length) / 32);
        // Each output range ends where one input range ends, so Length a + Length b ints is the
        // upper bound.
        int[] intersection = new int[a.Length + b.Length];
        int intersectionCount = 0;
        int i = 0;
        int j = 0;
        while (i < a.Length && j < b.Length)
        {
            // Both inputs must be sorted and disjoint. Each step drops the range that ends first,
            // because it cannot overlap anything later in the other set.
            int lo = Math.Max(a[i], b[j]);
            int hi = Math.Min(a[i + 1], b[j + 1]);
            if (lo <= hi)
            {
                intersection[intersectionCount++] = lo;
                intersection[intersectionCount++] = hi;
            }

            if (a[i + 1] < b[j + 1]) i += 2;
            else j += 2;
        }

        Array.Resize(ref intersection, intersectionCount);
        return intersection;
    }



    /// <summary>
    /// Computes <paramref name="a"/> minus <paramref name="b"/>.
    /// </summary>
    public static int[] Difference(int[] a, int[] b, int max = Max)
    {
        // The complement is taken only up to max, so any part of a that lies above max is not in
        // the result.
        return b.Length == 0 ? a : Intersect(a, Complement(b, max));
    }



    /// <summary>
    /// The part of a set that falls within the range <paramref name="lo"/>..<paramref name="hi"/>.
    /// </summary>
    public static int[] Slice(int[] set, int lo, int hi)
    {
        steps += 1 + (set.Length / 32);
        int[] sliced = new int[set.Length];
        int slicedCount = 0;
        for (int i = 0; i < set.Length; i += 2)
        {
            int from = Math.Max(set[i], lo);
            int to = Math.Min(set[i + 1], hi);
            if (from <= to)
            {
                sliced[slicedCount++] = from;
                sliced[slicedCount++] = to;
            }
        }

        Array.Resize(ref sliced, slicedCount);
        return sliced;
    }



    /// <summary>
    /// Binary-searches a set for a character.
    /// </summary>
    public static bool Contains(int[] set, int c)
    {
        int lo = 0;
        int hi = set.Length / 2;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            // The set must be sorted and disjoint. mid indexes pairs, not ints.
            if (c > set[(2 * mid) + 1]) lo = mid + 1;
            else if (c < set[2 * mid]) hi = mid;
            else return true;
        }

        return false;
    }



    /// <summary>
    /// Whether two sets share a character.
    /// </summary>
    public static bool Intersects(int[] a, int[] b)
    {
        int i = 0;
        int j = 0;
        while (i < a.Length && j < b.Length)
        {
            // Drops whichever range lies wholly before the other. When neither does, the two
            // ranges overlap.
            if (a[i + 1] < b[j]) i += 2;
            else if (b[j + 1] < a[i]) j += 2;
            else return true;
        }

        return false;
    }



    /// <summary>
    /// Whether two sets are the same.
    /// </summary>
    public static bool SetEquals(int[] a, int[] b)
    {
        // This compares the arrays int for int, so it is only exact when both sets are already
        // merged by SetOf.
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i]) return false;
        }

        return true;
    }
}
}
