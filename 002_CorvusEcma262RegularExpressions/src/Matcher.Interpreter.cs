using System;
using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions;

public static partial class Matcher
{
    // The failure-cache index of a memo point at a position; the two low bits
    // tell whether either of the point's loops has just made an empty copy here.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int MemoIndex(Program p, MatchState st, int m, int pos)
    {
        MemoPoint point = p.Points[m - 1];
        // Each memo point has a row of Width positions, and each position four bits for the
        // empty-copy flags; point 2 at position 5 with Width 11 gives ((1 * 11 + 5) << 2) = 64.
        int index = ((m - 1) * st.Width + pos) << 2;
        int[] counts = st.Counts;
        // A loop past its minimum whose last copy ended here is in a different state, which is why
        // it gets its own key bit.
        if (point.Loop0 >= 0 && counts[2 * point.Loop0] > point.Min0 && counts[2 * point.Loop0 + 1] == pos)
        {
            index |= 1;
        }

        if (point.Loop1 >= 0 && counts[2 * point.Loop1] > point.Min1 && counts[2 * point.Loop1 + 1] == pos)
        {
            index |= 2;
        }

        return index;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool MemoBit(ulong[] memo, int idx)
    {
        // Bit idx lives in word idx / 64 at bit idx % 64.
        return ((memo[idx>>6] >> (idx&63)) & 1UL) != 0UL;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetMemoBit(ulong[] memo, int idx)
    {
        memo[idx>>6] |= 1UL<<(idx&63);
    }

    // Pushes a frame, doubling the stack when it is full.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Push(ref Entry[] stack, ref int sp, byte kind, int pc, int pos, int a)
    {
        // Doubling keeps pushes amortised constant; the MaxStack limit is enforced by the periodic
        // check, not here.
        if(sp==stack.Length){Array.Resize(ref stack,stack.Length*2);}
        stack[sp++]=new Entry(kind,pc,pos,a);
    }

    // One element of a single-character repetition: its width at the
    // position, or none where it does not match there.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int One<TUnit, TEncoding>(in Inst i, ReadOnlySpan<TUnit> input, int at, bool units)
        where TUnit: unmanaged,IEquatable<TUnit> where TEncoding: struct,ITextEncoding<TUnit>
    {
        if (at >= input.Length)
        {
            return 0;
        }

        var enc = default(TEncoding);
        int c = enc.Unit(input, at);
        int n = 1;
        if (c >= 0x80)
        {
            c = units ? enc.UnitAt(input, at, out n) : enc.Decode(input, at, out n);
        }

        // A set decides membership when present; otherwise the single character must match
        // exactly.
        return i.Set != null ? i.Set.Contains(c) ? n : 0 : c == i.R ? n : 0;
    }

    // The width of the element that ends at the position.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GiveBack<TUnit,TEncoding>(ReadOnlySpan<TUnit> input, int pos, bool units)
        where TUnit: unmanaged,IEquatable<TUnit> where TEncoding: struct,ITextEncoding<TUnit>
    {
        var enc=default(TEncoding);
        // ASCII ends in one unit; anything else is measured backwards over the whole unit or
        // character.
        if(enc.Unit(input,pos-1)<0x80){return 1;}
        int n;
        if(units){enc.UnitBefore(input,pos,out n);}else{enc.DecodeBefore(input,pos,out n);}
        return n;
    }

    // A word character under case folding: the ASCII word characters, the
    // long s and the Kelvin sign.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsFoldWordRune(int r)
        => r < 0x80 && Utf8Encoding.IsWordUnit(r) || r == 0x17F || r == 0x212A;
}
