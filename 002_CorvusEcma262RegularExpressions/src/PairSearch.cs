using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Hit-mask SIMD search. Scans <c>s[i + o .. i + o + vectorSize]</c>
/// from <paramref name="i"/> up to <paramref name="lastVector"/>, testing each 16-bit
/// packed pair against up to six <paramref name="p0"/>..<paramref name="p5"/> targets.
/// On the first hit it returns that vector's start position and writes the hit bits to
/// <paramref name="mask"/>; if every vector up to <paramref name="lastVector"/> is clean
/// it returns the first position past <paramref name="lastVector"/> with <paramref name="mask"/>
/// zero. Each step compares the pairs starting at even and at odd positions, so one step
/// covers <c>vectorSize</c> search positions.
/// </summary>
internal static class PairSearch
{
    /// <summary>Maximum number of packed targets a single call can test.</summary>
    public const int Most = 6;

    /// <summary>Hit-mask scan using one 256-bit (AVX2) vector per step. <paramref name="s"/>
    /// is the source bytes, read via <see cref="Unsafe.Add{T}(ref T, int)"/>
    /// so the call sites stay zero-bounds-check.</summary>
    public static int Find256(ref byte s, int i, int lastVector, int o,
        Vector256<ushort> p0, Vector256<ushort> p1, Vector256<ushort> p2,
        Vector256<ushort> p3, Vector256<ushort> p4, Vector256<ushort> p5,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector256<byte>.Count)
        {
            ref byte src = ref Unsafe.Add(ref s, i + o);
            Vector256<ushort> even = Vector256.AsUInt16(Vector256.LoadUnsafe(in src));
            // Offsetting the load by one byte makes each 16-bit lane hold the pair starting at an
            // odd position, so each step reads Count + 1 bytes. lastVector must leave byte i + o +
            // Count in range.
            Vector256<ushort> odd = Vector256.AsUInt16(Vector256.LoadUnsafe(in src, 1));
            // Equals sets a matching lane to all ones, so the OR keeps the top bit for
            // ExtractMostSignificantBits. Duplicate targets change nothing.
            Vector256<ushort> evenHits = Vector256.Equals(even, p0) | Vector256.Equals(even, p1) | Vector256.Equals(even, p2)
                                 | Vector256.Equals(even, p3) | Vector256.Equals(even, p4) | Vector256.Equals(even, p5);
            Vector256<ushort> oddHits = Vector256.Equals(odd, p0) | Vector256.Equals(odd, p1) | Vector256.Equals(odd, p2)
                                 | Vector256.Equals(odd, p3) | Vector256.Equals(odd, p4) | Vector256.Equals(odd, p5);
            Vector256<ushort> any = evenHits | oddHits;

            // Testing the combined vector costs one branch per step. The hit bits are built only
            // on the rare hit.
            if (any != Vector256<ushort>.Zero)
            {
                // Bit 2k marks a hit for the pair starting at even offset 2k and bit 2k + 1 for
                // the one at 2k + 1. For example, evenHits lane 1 and oddHits lane 0 give 0b0100 |
                // 0b0010 = 0b0110.
                mask = Spread(Vector256.ExtractMostSignificantBits(evenHits))
                     | (Spread(Vector256.ExtractMostSignificantBits(oddHits)) << 1);
                return i;
            }
        }

        // Reaching here means no vector hit, so i is the first step position past lastVector. It
        // equals the starting i when that already exceeds lastVector.
        mask = 0;
        return i;
    }

    /// <summary>Hit-mask scan using one 128-bit (SSE / AdvSimd) vector per step.</summary>
    public static int Find128(ref byte s, int i, int lastVector, int o,
        Vector128<ushort> p0, Vector128<ushort> p1, Vector128<ushort> p2,
        Vector128<ushort> p3, Vector128<ushort> p4, Vector128<ushort> p5,
        out uint mask)
    {
        for (; i <= lastVector; i += Vector128<byte>.Count)
        {
            ref byte src = ref Unsafe.Add(ref s, i + o);
            Vector128<ushort> even = Vector128.AsUInt16(Vector128.LoadUnsafe(in src));
            Vector128<ushort> odd = Vector128.AsUInt16(Vector128.LoadUnsafe(in src, 1));
            Vector128<ushort> evenHits = Vector128.Equals(even, p0) | Vector128.Equals(even, p1) | Vector128.Equals(even, p2)
                                 | Vector128.Equals(even, p3) | Vector128.Equals(even, p4) | Vector128.Equals(even, p5);
            Vector128<ushort> oddHits = Vector128.Equals(odd, p0) | Vector128.Equals(odd, p1) | Vector128.Equals(odd, p2)
                                 | Vector128.Equals(odd, p3) | Vector128.Equals(odd, p4) | Vector128.Equals(odd, p5);
            Vector128<ushort> any = evenHits | oddHits;

            if (any != Vector128<ushort>.Zero)
            {
                // Here only 8 lanes exist, so only the low 16 bits of mask can be set.
                mask = Spread(Vector128.ExtractMostSignificantBits(evenHits))
                     | (Spread(Vector128.ExtractMostSignificantBits(oddHits)) << 1);
                return i;
            }
        }

        mask = 0;
        return i;
    }

    /// <summary>
    /// Spreads bit <c>k</c> of <c>m</c> to bit <c>2k</c> of the result (a vector's equality
    /// mask has one bit per 16-bit element; we want one bit per search
    /// position, at even positions, while keeping the odd bits free for the second vector's bits).
    /// The standard shift-based 16->32 bit spread.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Spread(uint m)
    {
        // Each step halves the shift and doubles the gaps. For example, m = 0b101 becomes 0b10001,
        // so bits 0 and 2 move to 0 and 4. Only the low 16 bits of m may be set.
        m = (m | (m << 8)) & 0x00FF00FFu;
        m = (m | (m << 4)) & 0x0F0F0F0Fu;
        m = (m | (m << 2)) & 0x33333333u;
        return (m | (m << 1)) & 0x55555555u;
    }
}
