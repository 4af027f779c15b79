using System.ComponentModel;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using static System.Runtime.Intrinsics.Vector256;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Teddy-style SIMD multi-literal matcher: several needles are screened at once through nibble lookup tables,
/// and each candidate lane is then verified against the needles.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed partial class Teddy<T>
    where T : unmanaged, IEquatable<T>
{
    /// <summary>
    /// Upper bound on the number of literals one matcher accepts.
    /// </summary>
    public const int MostLiterals = 32;

    /// <summary>
    /// Eight buckets, one per bit of a table byte, so a lookup result byte carries every bucket's
    /// verdict at once.
    /// </summary>
    private const int Buckets = 8;

    /// <summary>
    /// At most three needle positions are screened; count selects the 1-, 2- or 3-table scan loops.
    /// </summary>
    private const int MostPositions = 3;

    private const double PositionCost = 0.1875;

    private const double StartCost = 200;

    private readonly Needle<T>[] needles;
    private readonly int[][] buckets;
    private readonly int[] positions;
    /// <summary>
    /// Per-position 128-bit tables, indexed by position number; the 128-bit scans read entries 0 to
    /// 2.
    /// </summary>
    private readonly Vector128<byte>[] lo, hi;
    /// <summary>
    /// The 256-bit copies of the first three positions' tables, held in fields so the scan loops
    /// load them without array indexing.
    /// </summary>
    private readonly Vector256<byte> lo0, hi0, lo1, hi1, lo2, hi2;
    /// <summary>
    /// Offsets, in units, of the screened positions within a needle; the byte-wise scans scale them
    /// by Stride.
    /// </summary>
    private readonly int p0, p1, p2;
    private readonly int count;
    /// <summary>
    /// reach is kept back from the end of every vector scan so that loads at p + offset stay inside
    /// the span.
    /// </summary>
    private readonly int minLength, reach;
    /// <summary>
    /// When set, UTF-16 input is narrowed to bytes before lookup instead of being scanned as raw
    /// bytes.
    /// </summary>
    private readonly bool packed;

    /// <summary>One byte in a <see cref="byte"/> span, two in a <see cref="char"/> span.</summary>
    private static int Stride => typeof(T) == typeof(byte) ? 1 : 2;

    /// <summary>
    /// A <see cref="byte"/> span types a bucket bit on every byte — each its own lane; a <see cref="char"/> one only on the LOW byte,
    /// so only those lanes mean anything.
    /// </summary>
    private static uint LaneMask => typeof(T) == typeof(byte) ? 0xffffffffu : 0x55555555u;

    /// <summary>True when vector hardware acceleration is available on this host.</summary>
    public static bool Supported => Vector128.IsHardwareAccelerated;

    /// <summary>
    /// Whether the host can narrow UTF-16 units to bytes for the packed path.
    /// </summary>
    public static bool PackedSupported
        => (Avx2.IsSupported && Vector256.IsHardwareAccelerated)
            || (Vector128.IsHardwareAccelerated && (AdvSimd.IsSupported || Sse2.IsSupported));

    /// <summary>The one unit a span is searched in — a byte for <see cref="byte"/>, a UTF-16 code unit for <see cref="char"/>.</summary>
    private static int Unit(T u) => typeof(T) == typeof(byte) ? Unsafe.As<T, byte>(ref u) : Unsafe.As<T, ushort>(ref u);

    /// <summary>
    /// Builds the screen over <paramref name="needles"/>. With <paramref name="leadOnly"/> the screened positions are
    /// the needles' leading ones, and UTF-16 input is narrowed to bytes where the host can.
    /// </summary>
    public Teddy(Needle<T>[] needles, bool leadOnly)
    {
        this.needles = needles;
        minLength = int.MaxValue;
        foreach (Needle<T> needle in needles)
        {
            minLength = Math.Min(minLength, needle.Length);
        }

        packed = leadOnly && typeof(T) != typeof(byte) && PackedSupported;

        // The needles in order of their primary rows are dealt out in runs, so a bucket's needles
        // tend to share units and its nibble sets stay small.
        int[] order = new int[needles.Length];
        for (int n = 0; n < order.Length; n++)
        {
            order[n] = n;
        }

        Array.Sort(order, (x, y) =>
        {
            T[] a = needles[x].Rows[0], b = needles[y].Rows[0];
            for (int k = 0; k < a.Length && k < b.Length; k++)
            {
                if (Unit(a[k]) != Unit(b[k]))
                {
                    return Unit(a[k]) - Unit(b[k]);
                }
            }

            return a.Length - b.Length;
        });
        buckets = new int[Math.Min(Buckets, needles.Length)][];
        for (int b = 0; b < buckets.Length; b++)
        {
            buckets[b] = order[(b * order.Length / buckets.Length)..((b + 1) * order.Length / buckets.Length)];
            // Ascending, so Candidates can stop a bucket at its first needle that verifies.
            Array.Sort(buckets[b]);
        }

        // Per offset every needle covers, each bucket's bit for every byte a row's unit can show
        // the lookup: the unit itself for bytes, its low byte when UTF-16 is walked as bytes, and
        // when packed its saturated narrowing, 255 from 256 up and, by x86's signed pack, 0 from
        // 0x8000 up.
        byte[][] loTable = new byte[minLength][], hiTable = new byte[minLength][];
        void Mark(int j, int b, int x)
        {
            loTable[j][x & 15] |= (byte)(1 << b);
            hiTable[j][x >> 4] |= (byte)(1 << b);
        }

        // Each bucket's share of text at each offset, from the bytes both its nibble sets admit.
        double[][] share = new double[minLength][];
        for (int j = 0; j < minLength; j++)
        {
            loTable[j] = new byte[16];
            hiTable[j] = new byte[16];
            for (int b = 0; b < buckets.Length; b++)
            {
                foreach (int n in buckets[b])
                {
                    foreach (T[] row in needles[n].Rows)
                    {
                        int u = Unit(row[j]);
                        Mark(j, b, packed ? Math.Min(u, 0xFF) : u & 0xFF);
                        if (packed && u >= 0x8000)
                        {
                            Mark(j, b, 0);
                        }
                    }
                }
            }

            share[j] = new double[buckets.Length];
            for (int x = 0; x < 256; x++)
            {
                int admitted = loTable[j][x & 15] & hiTable[j][x >> 4];
                for (int b = 0; b < buckets.Length; b++)
                {
                    if ((admitted & (1 << b)) != 0)
                    {
                        share[j][b] += (255 - (typeof(T) == typeof(byte) ? UnitRarity.Of((byte)x) : UnitRarity.Of((ushort)x))) / 1000.0;
                    }
                }
            }
        }

        // Positions are added, the one that screens out most first, while the verifications they
        // save at StartCost each outweigh PositionCost each; leadOnly takes them in order from 0.
        List<int> chosen = [];
        double[] pass = new double[buckets.Length];
        Array.Fill(pass, 1.0);
        double cost = double.MaxValue;
        while (chosen.Count < Math.Min(MostPositions, minLength))
        {
            int best = -1;
            double bestCost = double.MaxValue;
            for (int j = leadOnly ? chosen.Count : 0; j < (leadOnly ? chosen.Count + 1 : minLength); j++)
            {
                double c = (chosen.Count + 1) * PositionCost;
                for (int b = 0; b < buckets.Length; b++)
                {
                    c += StartCost * pass[b] * share[j][b];
                }

                if (!chosen.Contains(j) && c < bestCost)
                {
                    best = j;
                    bestCost = c;
                }
            }

            if (bestCost >= cost)
            {
                break;
            }

            chosen.Add(best);
            cost = bestCost;
            for (int b = 0; b < buckets.Length; b++)
            {
                pass[b] *= share[best][b];
            }
        }

        positions = [.. chosen];
        count = positions.Length;
        reach = positions.Max();
        lo = new Vector128<byte>[MostPositions];
        hi = new Vector128<byte>[MostPositions];
        for (int k = 0; k < count; k++)
        {
            lo[k] = Vector128.Create(loTable[positions[k]]);
            hi[k] = Vector128.Create(hiTable[positions[k]]);
        }

        // The 256-bit shuffle looks up within each 128-bit half, so both halves hold the table.
        (lo0, hi0, lo1, hi1, lo2, hi2) = (Vector256.Create(lo[0], lo[0]), Vector256.Create(hi[0], hi[0]), Vector256.Create(lo[1], lo[1]), Vector256.Create(hi[1], hi[1]), Vector256.Create(lo[2], lo[2]), Vector256.Create(hi[2], hi[2]));
        p0 = positions[0];
        p1 = count > 1 ? positions[1] : 0;
        p2 = count > 2 ? positions[2] : 0;
    }

    /// <returns><c>-1</c> when no needle begins in <paramref name="input"/> at or after <paramref name="from"/>.</returns>
    public int IndexOf(ReadOnlySpan<T> input, int from) => IndexOf(input, from, out _);

    /// <summary>
    /// The first match at or after <paramref name="from"/>.
    /// </summary>
    /// <param name="length">The matching needle's length.</param>
    public int IndexOf(ReadOnlySpan<T> input, int from, out int length)
    {
        length = -1;
        // Last start at which even the shortest needle still fits; a start past it cannot match.
        int last = input.Length - minLength;
        // Also covers inputs shorter than minLength, where last is negative.
        if (from > last)
        {
            return -1;
        }

        int i = from;
        // The vector paths advance i past the text they cleared, so the scalar tail below picks up
        // where they stopped.
        if (packed)
        {
            int at = Avx2.IsSupported && Vector256.IsHardwareAccelerated
                ? IndexOfPacked(input, ref i, last, out length)
                : IndexOfPacked128(input, ref i, last, out length);
            if (at >= 0)
            {
                return at;
            }

            // A return other than -1 that is not a position means the vector path settled that no
            // match exists, so the tail is skipped.
            if (at != -1)
            {
                return -1;
            }
        }
        else
        {
            if (Avx2.IsSupported && Vector256.IsHardwareAccelerated)
            {
                int at = IndexOf256(input, ref i, last, out length);
                if (at >= 0)
                {
                    return at;
                }

                if (at != -1)
                {
                    return -1;
                }
            }
            else if (Vector128.IsHardwareAccelerated)
            {
                int at = IndexOf128(input, ref i, last, out length);
                if (at >= 0)
                {
                    return at;
                }

                if (at != -1)
                {
                    return -1;
                }
            }
        }

        // The short tail.
        while (i <= last)
        {
            length = VerifyAny(input, i);
            if (length >= 0)
            {
                return i;
            }

            i++;
        }

        return -1;
    }

    /// <summary>
    /// The 256-bit packed path: UTF-16 units are narrowed to bytes before the nibble lookup.
    /// </summary>
    private int IndexOfPacked(ReadOnlySpan<T> input, ref int i, int last, out int length)
    {
        length = -1;
        ReadOnlySpan<ushort> units = MemoryMarshal.Cast<T, ushort>(input);
        // Counted in UTF-16 units: Narrow reads two vectors of units, which together cover
        // Vector256<byte>.Count units.
        int lastVector = units.Length - Vector256<byte>.Count - reach;
        ref ushort s = ref MemoryMarshal.GetReference(units);
        while (i <= lastVector)
        {
            Vector256<byte> m = count == 3
                ? Packed3(ref s, ref i, lastVector)
                : count == 2 ? Packed2(ref s, ref i, lastVector) : Packed1(ref s, ref i, lastVector);
            // The scan loop ran off the end without a candidate; the tail handles the rest.
            if (i > lastVector)
            {
                break;
            }

            // One bit per narrowed byte; since narrowing maps one unit to one byte, bit k means
            // unit i + k.
            uint bits = Vector256.ExtractMostSignificantBits(~Vector256.Equals(m, Vector256<byte>.Zero));
            // Stride 1 is passed because after narrowing each lane is one unit.
            int at = Candidates(input, i, bits, m, 1, last, out length);
            if (at != -1)
            {
                return at;
            }

            // This block's candidates all failed verification, so the next scan starts after it.
            i += Vector256<byte>.Count;
        }

        return -1;
    }

    /// <summary>
    /// The 128-bit packed path.
    /// </summary>
    private int IndexOfPacked128(ReadOnlySpan<T> input, ref int i, int last, out int length)
    {
        length = -1;
        ReadOnlySpan<ushort> units = MemoryMarshal.Cast<T, ushort>(input);
        int lastVector = units.Length - Vector128<byte>.Count - reach;
        ref ushort s = ref MemoryMarshal.GetReference(units);
        while (i <= lastVector)
        {
            Vector128<byte> m = count == 3
                ? PackedHalf3(ref s, ref i, lastVector)
                : count == 2 ? PackedHalf2(ref s, ref i, lastVector) : PackedHalf1(ref s, ref i, lastVector);
            if (i > lastVector)
            {
                break;
            }

            uint bits = Vector128.ExtractMostSignificantBits(~Vector128.Equals(m, Vector128<byte>.Zero));
            // The 128-bit result is widened with a zero upper half so the shared Candidates
            // routine can read it.
            int at = Candidates(input, i, bits, Vector256.Create(m, Vector128<byte>.Zero), 1, last, out length);
            if (at != -1)
            {
                return at;
            }

            i += Vector128<byte>.Count;
        }

        return -1;
    }

    /// <summary>
    /// The 256-bit byte-wise path: the span is walked as its bytes, and only <see cref="LaneMask"/>'s lanes are candidates.
    /// </summary>
    private int IndexOf256(ReadOnlySpan<T> input, ref int i, int last, out int length)
    {
        length = -1;
        ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(input);
        // Counted in bytes, so reach is scaled by Stride: for char, a reach of 3 units keeps 6
        // bytes back.
        int lastVector = bytes.Length - Vector256<byte>.Count - (reach * Stride);
        ref byte s = ref MemoryMarshal.GetReference(bytes);
        // Byte offset of unit i; for char, unit 5 is byte 10.
        int p = i * Stride;
        for (; p <= lastVector; p += Vector256<byte>.Count)
        {
            Vector256<byte> m = count == 3
                ? Bytes3(ref s, ref p, lastVector)
                : count == 2 ? Bytes2(ref s, ref p, lastVector) : Bytes1(ref s, ref p, lastVector);
            if (p > lastVector)
            {
                break;
            }

            // For char input only even lanes hold a unit's low byte; the odd lanes' bits are
            // dropped so they never become candidates.
            uint bits = Vector256.ExtractMostSignificantBits(~Vector256.Equals(m, Vector256<byte>.Zero)) & LaneMask;
            if (bits != 0)
            {
                int at = Candidates(input, p, bits, m, Stride, last, out length);
                if (at != -1)
                {
                    return at;
                }
            }
        }

        // Converts the byte position back to units for the scalar tail; p is always a multiple of
        // Stride for char input.
        i = p / Stride;
        return -1;
    }

    /// <summary>
    /// The 128-bit byte-wise path.
    /// </summary>
    private int IndexOf128(ReadOnlySpan<T> input, ref int i, int last, out int length)
    {
        length = -1;
        ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(input);
        int lastVector = bytes.Length - Vector128<byte>.Count - (reach * Stride);
        ref byte s = ref MemoryMarshal.GetReference(bytes);
        int p = i * Stride;
        for (; p <= lastVector; p += Vector128<byte>.Count)
        {
            Vector128<byte> m = count == 3
                ? Half3(ref s, ref p, lastVector)
                : count == 2 ? Half2(ref s, ref p, lastVector) : Half1(ref s, ref p, lastVector);
            if (p > lastVector)
            {
                break;
            }

            uint bits = Vector128.ExtractMostSignificantBits(~Vector128.Equals(m, Vector128<byte>.Zero)) & LaneMask;
            if (bits != 0)
            {
                int at = Candidates(input, p, bits, Vector256.Create(m, Vector128<byte>.Zero), Stride, last, out length);
                if (at != -1)
                {
                    return at;
                }
            }
        }

        i = p / Stride;
        return -1;
    }

    /// <summary>
    /// Narrows two vectors of UTF-16 units to one vector of bytes, saturating.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<byte> Narrow(ref ushort s, int at)
    {
        // The index is cast to uint because LoadUnsafe takes an unsigned element offset; callers
        // keep it non-negative.
        Vector256<ushort> a = LoadUnsafe(in s, (uint)at);
        Vector256<ushort> b = LoadUnsafe(in s, (uint)(at + Vector256<ushort>.Count));

        // PackUnsignedSaturate interleaves per 128-bit lane; the permute puts the two halves in stream order.
        return Avx2.Permute4x64(Avx2.PackUnsignedSaturate(Vector256.AsInt16(a), Vector256.AsInt16(b)).AsInt64(), 0xD8).AsByte();
    }

    /// <summary>
    /// The 128-bit <see cref="Narrow"/>: AdvSimd's saturating narrow where available, else SSE2's saturating pack.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> Narrow128(ref ushort s, int at)
    {
        Vector128<ushort> a = Vector128.LoadUnsafe(in s, (uint)at);
        Vector128<ushort> b = Vector128.LoadUnsafe(in s, (uint)(at + Vector128<ushort>.Count));
        return AdvSimd.IsSupported
            ? AdvSimd.ExtractNarrowingSaturateUpper(AdvSimd.ExtractNarrowingSaturateLower(a), b)
            : Sse2.PackUnsignedSaturate(Vector128.AsInt16(a), Vector128.AsInt16(b));
    }

    /// <summary>One nibble-table lookup: the buckets whose low and high nibble tables both accept each byte.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<byte> Look(Vector256<byte> lo, Vector256<byte> hi, Vector256<byte> c, Vector256<byte> nibble)
        => Avx2.Shuffle(lo, c & nibble)
            & Avx2.Shuffle(hi, Vector256.ShiftRightLogical(Vector256.AsUInt16(c), 4).AsByte() & nibble);

    /// <summary>The 128-bit nibble-table lookup.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> Look(Vector128<byte> lo, Vector128<byte> hi, Vector128<byte> c, Vector128<byte> nibble)
        => Vector128.ShuffleNative(lo, c & nibble)
            & Vector128.ShuffleNative(hi, Vector128.ShiftRightLogical(Vector128.AsUInt16(c), 4).AsByte() & nibble);

    /// <summary>
    /// Scans narrowed vectors with three positions' tables until one holds a candidate, leaving <paramref name="i"/> at it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector256<byte> Packed3(ref ushort s, ref int i, int lastVector)
    {
        // Masks a byte down to a nibble, the shuffle index range 0 to 15.
        Vector256<byte> nibble = Vector256.Create((byte)15);
        // Tables and offsets are copied into locals so the loop keeps them in registers.
        Vector256<byte> lo0 = this.lo0, hi0 = this.hi0, lo1 = this.lo1, hi1 = this.hi1, lo2 = this.lo2, hi2 = this.hi2;
        int o0 = p0, o1 = p1, o2 = p2, p = i;
        Vector256<byte> m = default;
        for (; p <= lastVector; p += Vector256<byte>.Count)
        {
            // A lane survives only if every screened position accepts its unit for some common
            // bucket.
            m = Look(lo0, hi0, Narrow(ref s, p + o0), nibble)
                & Look(lo1, hi1, Narrow(ref s, p + o1), nibble)
                & Look(lo2, hi2, Narrow(ref s, p + o2), nibble);
            if (m != Vector256<byte>.Zero)
            {
                break;
            }
        }

        // On return, i is either the block with a candidate or past lastVector, which the caller
        // takes as exhausted.
        i = p;
        return m;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector256<byte> Packed2(ref ushort s, ref int i, int lastVector)
    {
        Vector256<byte> nibble = Vector256.Create((byte)15);
        Vector256<byte> lo0 = this.lo0, hi0 = this.hi0, lo1 = this.lo1, hi1 = this.hi1;
        int o0 = p0, o1 = p1, p = i;
        Vector256<byte> m = default;
        for (; p <= lastVector; p += Vector256<byte>.Count)
        {
            m = Look(lo0, hi0, Narrow(ref s, p + o0), nibble)
                & Look(lo1, hi1, Narrow(ref s, p + o1), nibble);
            if (m != Vector256<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector256<byte> Packed1(ref ushort s, ref int i, int lastVector)
    {
        Vector256<byte> nibble = Vector256.Create((byte)15);
        Vector256<byte> lo0 = this.lo0, hi0 = this.hi0;
        int o0 = p0, p = i;
        Vector256<byte> m = default;
        for (; p <= lastVector; p += Vector256<byte>.Count)
        {
            m = Look(lo0, hi0, Narrow(ref s, p + o0), nibble);
            if (m != Vector256<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    // The 128-bit counterparts of Packed{3,2,1}.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector128<byte> PackedHalf3(ref ushort s, ref int i, int lastVector)
    {
        Vector128<byte> nibble = Vector128.Create((byte)15);
        Vector128<byte> lo0 = lo[0], hi0 = hi[0], lo1 = lo[1], hi1 = hi[1], lo2 = lo[2], hi2 = hi[2];
        int o0 = p0, o1 = p1, o2 = p2, p = i;
        Vector128<byte> m = default;
        for (; p <= lastVector; p += Vector128<byte>.Count)
        {
            m = Look(lo0, hi0, Narrow128(ref s, p + o0), nibble)
                & Look(lo1, hi1, Narrow128(ref s, p + o1), nibble)
                & Look(lo2, hi2, Narrow128(ref s, p + o2), nibble);
            if (m != Vector128<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector128<byte> PackedHalf2(ref ushort s, ref int i, int lastVector)
    {
        Vector128<byte> nibble = Vector128.Create((byte)15);
        Vector128<byte> lo0 = lo[0], hi0 = hi[0], lo1 = lo[1], hi1 = hi[1];
        int o0 = p0, o1 = p1, p = i;
        Vector128<byte> m = default;
        for (; p <= lastVector; p += Vector128<byte>.Count)
        {
            m = Look(lo0, hi0, Narrow128(ref s, p + o0), nibble)
                & Look(lo1, hi1, Narrow128(ref s, p + o1), nibble);
            if (m != Vector128<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector128<byte> PackedHalf1(ref ushort s, ref int i, int lastVector)
    {
        Vector128<byte> nibble = Vector128.Create((byte)15);
        Vector128<byte> lo0 = lo[0], hi0 = hi[0];
        int o0 = p0, p = i;
        Vector128<byte> m = default;
        for (; p <= lastVector; p += Vector128<byte>.Count)
        {
            m = Look(lo0, hi0, Narrow128(ref s, p + o0), nibble);
            if (m != Vector128<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    /// <summary>
    /// Scans the span as its bytes with three positions' tables; each position is scaled by <see cref="Stride"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector256<byte> Bytes3(ref byte s, ref int i, int lastVector)
    {
        Vector256<byte> nibble = Vector256.Create((byte)15);
        Vector256<byte> lo0 = this.lo0, hi0 = this.hi0, lo1 = this.lo1, hi1 = this.hi1, lo2 = this.lo2, hi2 = this.hi2;
        // For char input each position offset is doubled to a byte offset, so position 2 reads 4
        // bytes on.
        int o0 = p0 * Stride, o1 = p1 * Stride, o2 = p2 * Stride, p = i;
        Vector256<byte> m = default;
        for (; p <= lastVector; p += Vector256<byte>.Count)
        {
            m = Look(lo0, hi0, LoadUnsafe(in s, (uint)(p + o0)), nibble)
                & Look(lo1, hi1, LoadUnsafe(in s, (uint)(p + o1)), nibble)
                & Look(lo2, hi2, LoadUnsafe(in s, (uint)(p + o2)), nibble);
            if (m != Vector256<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    /// <summary>
    /// Scans the span as its bytes with two positions' tables; each position is scaled by <see cref="Stride"/>.
    /// </summary>
    /// <param name="s">The span, walked as its bytes (<see cref="MemoryMarshal.AsBytes{T}"/>).</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector256<byte> Bytes2(ref byte s, ref int i, int lastVector)
    {
        Vector256<byte> nibble = Vector256.Create((byte)15);
        Vector256<byte> lo0 = this.lo0, hi0 = this.hi0, lo1 = this.lo1, hi1 = this.hi1;
        int o0 = p0 * Stride, o1 = p1 * Stride, p = i;
        Vector256<byte> m = default;
        for (; p <= lastVector; p += Vector256<byte>.Count)
        {
            m = Look(lo0, hi0, LoadUnsafe(in s, (uint)(p + o0)), nibble)
                & Look(lo1, hi1, LoadUnsafe(in s, (uint)(p + o1)), nibble);
            if (m != Vector256<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector256<byte> Bytes1(ref byte s, ref int i, int lastVector)
    {
        Vector256<byte> nibble = Vector256.Create((byte)15);
        Vector256<byte> lo0 = this.lo0, hi0 = this.hi0;
        int o0 = p0 * Stride, p = i;
        Vector256<byte> m = default;
        for (; p <= lastVector; p += Vector256<byte>.Count)
        {
            m = Look(lo0, hi0, LoadUnsafe(in s, (uint)(p + o0)), nibble);
            if (m != Vector256<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    // The 128-bit counterparts of Bytes{3,2,1}.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector128<byte> Half3(ref byte s, ref int i, int lastVector)
    {
        Vector128<byte> nibble = Vector128.Create((byte)15);
        Vector128<byte> lo0 = lo[0], hi0 = hi[0], lo1 = lo[1], hi1 = hi[1], lo2 = lo[2], hi2 = hi[2];
        int o0 = p0 * Stride, o1 = p1 * Stride, o2 = p2 * Stride, p = i;
        Vector128<byte> m = default;
        for (; p <= lastVector; p += Vector128<byte>.Count)
        {
            m = Look(lo0, hi0, Vector128.LoadUnsafe(in s, (uint)(p + o0)), nibble)
                & Look(lo1, hi1, Vector128.LoadUnsafe(in s, (uint)(p + o1)), nibble)
                & Look(lo2, hi2, Vector128.LoadUnsafe(in s, (uint)(p + o2)), nibble);
            if (m != Vector128<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector128<byte> Half2(ref byte s, ref int i, int lastVector)
    {
        Vector128<byte> nibble = Vector128.Create((byte)15);
        Vector128<byte> lo0 = lo[0], hi0 = hi[0], lo1 = lo[1], hi1 = hi[1];
        int o0 = p0 * Stride, o1 = p1 * Stride, p = i;
        Vector128<byte> m = default;
        for (; p <= lastVector; p += Vector128<byte>.Count)
        {
            m = Look(lo0, hi0, Vector128.LoadUnsafe(in s, (uint)(p + o0)), nibble)
                & Look(lo1, hi1, Vector128.LoadUnsafe(in s, (uint)(p + o1)), nibble);
            if (m != Vector128<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector128<byte> Half1(ref byte s, ref int i, int lastVector)
    {
        Vector128<byte> nibble = Vector128.Create((byte)15);
        Vector128<byte> lo0 = lo[0], hi0 = hi[0];
        int o0 = p0 * Stride, p = i;
        Vector128<byte> m = default;
        for (; p <= lastVector; p += Vector128<byte>.Count)
        {
            m = Look(lo0, hi0, Vector128.LoadUnsafe(in s, (uint)(p + o0)), nibble);
            if (m != Vector128<byte>.Zero)
            {
                break;
            }
        }

        i = p;
        return m;
    }

    /// <summary>
    /// Verifies one block's candidate lanes in input order: bit k of <paramref name="bits"/> is the start
    /// (<paramref name="at"/> + k) / <paramref name="stride"/>, and byte k of <paramref name="m"/> names the buckets to verify there.
    /// </summary>
    /// <returns>The leftmost verified start; <c>-1</c> when the block has none; <c>-2</c> at a candidate past <paramref name="last"/>, since no later start fits a needle.</returns>
    private int Candidates(ReadOnlySpan<T> input, int at, uint bits, Vector256<byte> m, int stride, int last, out int length)
    {
        length = -1;
        for (; bits != 0; bits &= bits - 1)
        {
            int k = BitOperations.TrailingZeroCount(bits);
            int start = (at + k) / stride;
            if (start > last)
            {
                return -2;
            }

            // The earliest needle in array order that verifies wins, as in VerifyAny.
            int found = int.MaxValue;
            for (uint named = m.GetElement(k); named != 0; named &= named - 1)
            {
                foreach (int n in buckets[BitOperations.TrailingZeroCount(named)])
                {
                    if (n >= found)
                    {
                        break;
                    }

                    if (input.Length - start >= needles[n].Length && needles[n].Verify(input, start))
                    {
                        found = n;
                        break;
                    }
                }
            }

            if (found != int.MaxValue)
            {
                length = needles[found].Length;
                return start;
            }
        }

        return -1;
    }

    /// <returns>The matching needle's length, or <c>-1</c>.</returns>
    private int VerifyAny(ReadOnlySpan<T> input, int start)
    {
        foreach (Needle<T> needle in needles)
        {
            // The length check keeps Verify from reading past the end for needles longer than what
            // remains.
            if (input.Length - start >= needle.Length && needle.Verify(input, start))
            {
                // Needles are tried in array order, so when several match at one start the
                // earliest in the array wins.
                return needle.Length;
            }
        }

        return -1;
    }
}
