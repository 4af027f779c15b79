using System;
using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>An automaton run backwards over the input from a given end, marking the places where a match can begin, so that the forward run only has to confirm at those places.</summary>
internal sealed class ReverseAutomaton
{
    readonly byte[] classes;
    readonly int shift;
    readonly uint[] fast;                                  // the same bit-packed transition table, over the predecessor classes
    readonly bool acceptFirst;                             // bit 0 of the start mask

    internal void WriteTo(RegexImage.Writer w)
    {
        w.Bytes(classes);
        w.Int(shift);
        w.UInts(fast);
        w.Bool(acceptFirst);
    }

    internal static ReverseAutomaton? ReadFrom(ref RegexImage.Reader r)
    {
        var classes = r.Bytes();
        var shift = r.Int();
        var fast = r.UInts();
        var acceptFirst = r.Bool();
        // Shift is bounded before it is used to derive the state count from the table length, so a
        // corrupted value can't make the shift overflow.
        if (!r.Ok || shift < 0 || shift > 16 || !Adfa.TablesHold(classes, shift, fast, fast.Length >> shift)) { r.Fail(); return null; }
        return new ReverseAutomaton(classes, shift, fast, acceptFirst);
    }

    internal ReverseAutomaton(byte[] classes, int shift, uint[] fast, bool acceptFirst)
    {
        this.classes = classes;
        this.shift = shift;
        this.fast = fast;
        this.acceptFirst = acceptFirst;
    }

    /// <summary>For the end <paramref name="q"/>, the starts a match may have: bit i set where a match may start i units before <paramref name="q"/>, reading at most <paramref name="most"/> units back and none before <paramref name="floor"/>. False where a unit read is outside ASCII.</summary>
    public bool Starts<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int q, int most, int floor, out ulong mask) where TUnit : unmanaged, IEquatable<TUnit> where TEncoding : struct, ITextEncoding<TUnit>
    {
        var codec = default(TEncoding);
        var fast = this.fast;
        var classes = this.classes;
        // Bit 0 means an empty stretch may begin a match, that is, at q itself.
        mask = acceptFirst ? 1UL : 0;
        // The reverse run always begins in state 1.
        uint row = 1u << shift;
        // The walk stops at most units back or at floor, whichever is nearer; most above 63 would
        // shift past the mask's width.
        int n = Math.Min(most, q - floor);
        for (int i = 1; i <= n; i++)
        {
            int r = codec.Unit(input, q - i);
            if (r >= 128) return false;
            uint e = fast[(int)row + classes[r]];
            // An entry of 0 is the dead state: no start lies further back.
            if (e == 0) break;
            if ((e & Adfa.Hit) != 0) mask |= 1UL << i;
            row = e & ~Adfa.Hit;
        }
        return true;
    }
}
