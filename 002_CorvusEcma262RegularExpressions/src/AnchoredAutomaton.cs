using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>A forward automaton run from a position: 32-bit transitions, the word context selecting among a few precomputed starts, and a vectorized skip once a state keeps looping on itself.</summary>
internal sealed class AnchoredAutomaton
{
    const int AccelMembers = 24, AccelAfter = 4;

    readonly byte[] classes;
    readonly int shift;
    readonly uint[] fast;                   // (state << shift) | class, high bit the state's answer to a character; state 0 the dead one
    readonly bool[] atEnd;                  // ditto to the end of the input
    readonly ushort[] starts;               // the state each of the four word-context starts begins in
    readonly bool context;                  // whether the first character's missing predecessor matters at all
    readonly bool[] startLike;              // states that stop a scan, for the caller to decide on
    // For a state whose self-loop covers at least AccelMembers ASCII characters, all with the same
    // match bit: those characters, so a run of them can be skipped with one IndexOfAnyExcept.
    readonly SearchValues<byte>[] accel8;
    readonly SearchValues<char>[] accel16;
    readonly bool[] accelMatched;

    internal void WriteTo(RegexImage.Writer w)
    {
        w.Bytes(classes);
        w.Int(shift);
        w.UInts(fast);
        w.Bools(atEnd);
        w.UShorts(starts);
        w.Bool(context);
        w.Bools(startLike);
    }

    internal static AnchoredAutomaton? ReadFrom(ref RegexImage.Reader r, bool forward)
    {
        var classes = r.Bytes();
        var shift = r.Int();
        var fast = r.UInts();
        var atEnd = r.Bools();
        var starts = r.UShorts();
        var context = r.Bool();
        var startLike = r.Bools();
        var states = atEnd.Length;
        // The forward table alone carries a start-like flag per state; the others must store an
        // empty one, since ReadFrom is told which kind it reads.
        if (!r.Ok || !Adfa.TablesHold(classes, shift, fast, states) || startLike.Length != (forward ? states : 0)) { r.Fail(); return null; }
        // Every start is checked against the state count here so that Start never hands back a row
        // outside the table.
        foreach (var s in starts) if (s >= states) { r.Fail(); return null; }
        return new AnchoredAutomaton(classes, shift, fast, atEnd, starts, context, startLike);
    }

    internal AnchoredAutomaton(byte[] classes, int shift, uint[] fast, bool[] atEnd, ushort[] starts, bool context, bool[] startLike)
    {
        this.classes = classes;
        this.shift = shift;
        this.fast = fast;
        this.atEnd = atEnd;
        this.starts = starts;
        this.context = context;
        this.startLike = startLike;

        int n = atEnd.Length;
        accel8 = new SearchValues<byte>[n];
        accel16 = new SearchValues<char>[n];
        accelMatched = new bool[n];
        var members = new List<byte>();
        // State 0 is the dead state and is never accelerated; the scan only covers ASCII because
        // the run stops at any unit of 128 or more.
        for (int s = 1; s < n; s++)
        {
            members.Clear();
            // A state's row begins at s << shift; a self-loop is an entry whose target row equals
            // it, so for shift 5 state 3 loops where the low 31 bits read 96.
            uint row = (uint)(s << shift), first = 0;
            bool narrow = false;
            for (int m = 0; m < 128; m++)
            {
                uint e = fast[(int)row + classes[m]];
                if ((e & ~Adfa.Hit) != row) continue;
                if (members.Count == 0) first = e & Adfa.Hit;
                else if ((e & Adfa.Hit) != first) { narrow = true; break; }
                members.Add((byte)m);
            }

            // Fewer than AccelMembers members leaves the arrays null for that state, which Find
            // takes as no acceleration.
            if (!narrow && members.Count >= AccelMembers)
            {
                var bytes = members.ToArray();
                accel8[s] = SearchValues.Create(bytes);
                accel16[s] = SearchValues.Create(Array.ConvertAll(bytes, b => (char)b));
                accelMatched[s] = first != 0;
            }
        }
    }

    /// <summary>Runs from <paramref name="start"/> and returns where the last match found ends; -1 where there is none, -2 at a unit outside ASCII.</summary>
    public int Find<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int start) where TUnit : unmanaged, IEquatable<TUnit> where TEncoding : struct, ITextEncoding<TUnit>
    {
        var at = Start<TUnit, TEncoding>(input, start);
        // Start gives state 0 only when the starts table says so, and state 0 is dead, so nothing
        // can match from here.
        if (at == 0) return -1;                                          // the word context rules out all this pattern's reach

        var codec = default(TEncoding);
        var fast = this.fast;
        var classes = this.classes;
        int match = -1, i = start;
        uint row = (uint)(at << shift);
        int stale = 0;
        while (i < input.Length)
        {
            int r = codec.Unit(input, i);
            if (r >= 128) return -2;
            uint e = fast[(int)row + classes[r]];
            // The high bit marks a match ending at the character just read, so match is set to i
            // before i moves past it.
            if ((e & Adfa.Hit) != 0) match = i;
            uint next = e & ~Adfa.Hit;
            if (next == 0) return match;                                 // the pattern has run out, and says where
            i++;
            // The skip is only tried after AccelAfter consecutive self-loops, so states that loop
            // briefly don't pay for an IndexOfAnyExcept call.
            if (next != row) stale = 0;
            else if (++stale == AccelAfter)
            {
                stale = 0;
                // Unsigned shift recovers the state index from its row offset.
                int id = (int)row >>> shift;
                var hunt = accel8[id];
                if (hunt != null)
                {
                    // The state stays itself over the run of its self-loop members: skip the
                    // whole run at once, per coding.
                    int k = typeof(TUnit) == typeof(byte)
                        ? MemoryMarshal.Cast<TUnit, byte>(input).Slice(i).IndexOfAnyExcept(hunt)
                        : MemoryMarshal.Cast<TUnit, char>(input).Slice(i).IndexOfAnyExcept(accel16[id]);
                    // When no non-member follows, the run reaches the end of the input.
                    int to = k < 0 ? input.Length : i + k;
                    // Every skipped unit shares the loop's match bit, so a matching loop leaves
                    // the last match on the last skipped unit.
                    if (to > i && accelMatched[id]) match = to - 1;
                    i = to;
                }
            }
            row = next;
        }

        // At the end of the input, an accepting state's answer to the end means a match ends at
        // the input's length.
        return atEnd[(int)row >>> shift] ? i : match;
    }

    /// <summary>Scans from <paramref name="from"/> until something stops the run.</summary>
    /// <returns>0 -- a match ends at <paramref name="at"/>, or the input ends in an accepting state; 1 -- a start-like state was reached, <paramref name="at"/> just after it; 2 -- a unit outside ASCII at <paramref name="at"/>; 3 -- the input ended without a match.</returns>
    public int Scan<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int from, out int at) where TUnit : unmanaged, IEquatable<TUnit> where TEncoding : struct, ITextEncoding<TUnit>
    {
        var codec = default(TEncoding);
        var fast = this.fast;
        var classes = this.classes;
        var likes = startLike;
        int shift = this.shift;
        uint row = (uint)(Start<TUnit, TEncoding>(input, from) << shift);

        int i = from;
        for (; i < input.Length; i++)
        {
            int r = codec.Unit(input, i);
            if (r >= 128) { at = i; return 2; }
            uint e = fast[(int)row + classes[r]];
            // Stops at the first match rather than the longest, so at points at the unit whose
            // transition matched.
            if ((e & Adfa.Hit) != 0) { at = i; return 0; }
            // The high bit is clear here, so e is already the next row; a dead row 0 is reported
            // as start-like only if the table marks it.
            row = e;
            if (likes[(int)row >>> shift]) { at = i + 1; return 1; }
        }

        at = i;
        return atEnd[(int)row >>> shift] ? 0 : 3;
    }

    /// <summary>Whether a match starts exactly at <paramref name="start"/>: 1, 0, or -2 where a unit is outside ASCII -- as in Find.</summary>
    public int MatchesAt<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int start) where TUnit : unmanaged, IEquatable<TUnit> where TEncoding : struct, ITextEncoding<TUnit>
    {
        int at = Start<TUnit, TEncoding>(input, start);
        if (at == 0) return 0;

        var codec = default(TEncoding);
        var fast = this.fast;
        var classes = this.classes;
        uint row = (uint)(at << shift);
        for (int i = start; i < input.Length; i++)
        {
            int r = codec.Unit(input, i);
            if (r >= 128) return -2;
            uint e = fast[(int)row + classes[r]];
            if ((e & Adfa.Hit) != 0) return 1;
            row = e;
            // Row 0 is the dead state: no match can follow.
            if (row == 0) return 0;
        }

        return atEnd[(int)row >>> shift] ? 1 : 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    int Start<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int start) where TUnit : unmanaged, IEquatable<TUnit> where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Where the pattern reads the character before the start, the start state depends on
        // whether that is a word character and whether the start is the input's beginning.
        if (!context) return starts[0];
        bool word = Adfa.WordBefore<TUnit, TEncoding>(input, start);
        // Index bit 1 is a word character before the start, and bit 0 is a start at the input's
        // beginning: a word character before position 5 picks starts[2].
        return starts[(word ? 2 : 0) | (start == 0 ? 1 : 0)];
    }
}
