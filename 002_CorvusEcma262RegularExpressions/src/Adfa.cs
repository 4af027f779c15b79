using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static Corvus.Ecma262.RegularExpressions.Dfa;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>Builds the search automata over ASCII classes from the pattern tree, on the NFA that <see cref="Dfa"/> compiles: the anchored and forward runs, the skip table, and the reverse run over the window's prefixes.</summary>
internal static class Adfa
{
    const int MaxStates = 512;
    const long MaxSteps = 400_000;
    internal const uint Hit = 0x80000000u;

    enum Mode { Anchored, Forward, Reverse }

    public static int TrailingZeros(ulong value) => BitOperations.TrailingZeroCount(value);

    /// <summary>Whether the unit before <paramref name="pos"/> is an ASCII word character.</summary>
    public static bool WordBefore<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int pos) where TUnit : unmanaged, IEquatable<TUnit> where TEncoding : struct, ITextEncoding<TUnit>
    {
        if (pos == 0) return false;
        int u = default(TEncoding).Unit(input, pos - 1);
        return u < 0x80 && Utf8Encoding.IsWordUnit(u);
    }

    /// <summary>Whether tables read from an image can be run without reading outside them: a class within a row for every ASCII unit, <paramref name="states"/> rows (at least the dead one and a start), and every target the start of a row.</summary>
    public static bool TablesHold(byte[] classes, int shift, uint[] fast, int states)
    {
        if (classes.Length < 128 || shift is < 0 or > 16 || states < 2 || fast.Length != (long)states << shift) return false;
        foreach (var c in classes) if (c >= 1 << shift) return false;
        uint low = (1u << shift) - 1;
        foreach (var e in fast) if ((e & ~Hit) >> shift >= states || (e & low) != 0) return false;
        return true;
    }

    /// <summary>The anchored run. Its threads keep ECMAScript's priority, so the last match it sees is the one the interpreter finds; null where the NFA could order them otherwise -- a lazy loop (the NFA ignores laziness) or a loop whose body may match empty (ECMAScript's empty check) -- or where the NFA refuses the pattern.</summary>
    public static AnchoredAutomaton? Build(EcmaRegexNode root) =>
        Ordered(root) && Construct(root, Mode.Anchored) is { } t ? new AnchoredAutomaton(t.Classes, t.Shift, t.Fast, t.AtEnd, t.Starts, Context(t.Starts), []) : null;

    /// <summary>The unanchored run, restarting at every step; a state with no thread left from an earlier start is start-like. It only answers whether some match ends, so priority does not matter.</summary>
    public static AnchoredAutomaton? BuildForward(EcmaRegexNode root) =>
        Construct(root, Mode.Forward) is { } t ? new AnchoredAutomaton(t.Classes, t.Shift, t.Fast, t.AtEnd, t.Starts, Context(t.Starts), t.Empty) : null;

    /// <summary>The window's prefixes read backwards from the required literal, from state 1; bit 31 where the units read may be a whole prefix. Every assertion passes, so no real start is ruled out.</summary>
    public static ReverseAutomaton? Reverse(EcmaRegexNode[][] prefixes)
    {
        if (prefixes.Length == 0) return null;
        var root = new EcmaRegexNode(EcmaRegexNodeKind.Alt) { Subs = [.. prefixes.Select(p => Backwards(new EcmaRegexNode(EcmaRegexNodeKind.Cat) { Subs = p }))] };
        // The start's answer at the end is whether its set holds the match, that is the empty prefix.
        return Construct(root, Mode.Reverse) is { } t ? new ReverseAutomaton(t.Classes, t.Shift, t.Fast, t.AtEnd[1]) : null;
    }

    /// <summary>The skip for the forward search. For each offset into a match, in units of either coding, the ASCII units that may stand there and whether a wider one may; every match is at least <c>least</c> units long, so testing offset hi rules out the starts of a window of length hi + 1 or less. The window kept skips furthest on text weighted by <see cref="UnitRarity"/>.</summary>
    public static Skip? SkipWindow(EcmaRegexNode root)
    {
        var units = new UInt128[64];
        ulong wide = 0;
        int budget = 100_000;
        ulong ends = Walk(root, 1);
        if (budget < 0) return null;
        int least = ends == 0 ? 64 : TrailingZeros(ends);

        var weight = new int[128];
        long total = 0;
        for (int u = 0; u < 128; u++) total += weight[u] = 256 - UnitRarity.Of((byte)u);
        // A skip must move on more than one unit a test to pay.
        long best = total;
        int hi = -1, length = 0;
        for (int h = 0; h < least; h++)
        {
            UInt128 set = 0;
            long miss = total;
            for (int l = 1; l <= h + 1; l++)
            {
                for (var added = units[h - l + 1] & ~set; added != 0; added &= added - 1) miss -= weight[(int)UInt128.TrailingZeroCount(added)];
                set |= units[h - l + 1];
                if (l * miss > best) (best, hi, length) = (l * miss, h, l);
            }
        }

        if (hi < 0) return null;
        UInt128 kept = 0;
        for (int d = hi - length + 1; d <= hi; d++) kept |= units[d];
        var table = new bool[128];
        for (int u = 0; u < 128; u++) table[u] = (kept >> u & 1) != 0;
        return new Skip(hi, length, table, (wide >> (hi - length + 1) & ((2UL << (length - 1)) - 1)) != 0);

        // The offsets where n may end, beginning at those of at; offsets of 64 or more are dropped.
        ulong Walk(EcmaRegexNode n, ulong at)
        {
            if (at == 0 || --budget < 0) return 0;
            switch (n.Kind)
            {
                case EcmaRegexNodeKind.Char or EcmaRegexNodeKind.Set:
                    var set = n.Kind == EcmaRegexNodeKind.Set ? new CharSet(n.Set) : null;
                    UInt128 ascii = set != null ? (UInt128)set.Ascii1 << 64 | set.Ascii0 : n.CodePoint < 128 ? UInt128.One << n.CodePoint : 0;
                    bool wider = set != null ? set.HasNonAscii : n.CodePoint >= 128;
                    for (ulong b = at; b != 0; b &= b - 1) units[TrailingZeros(b)] |= ascii;
                    // A wider character takes one to four units, all of 128 or more.
                    if (wider) wide |= at | at << 1 | at << 2 | at << 3;
                    return (ascii != 0 ? at << 1 : 0) | (wider ? at << 1 | at << 2 | at << 3 | at << 4 : 0);
                case EcmaRegexNodeKind.Cat:
                    foreach (var s in n.Subs) at = Walk(s, at);
                    return at;
                case EcmaRegexNodeKind.Alt:
                    ulong any = 0;
                    foreach (var s in n.Subs) any |= Walk(s, at);
                    return any;
                case EcmaRegexNodeKind.Group:
                    return Walk(n.Subs[0], at);
                case EcmaRegexNodeKind.Repeat:
                    // A copy that leaves the offsets as they were leaves them so for every later copy.
                    for (int i = 0; i < n.Min && at != 0; i++) if (at == (at = Walk(n.Subs[0], at))) break;
                    for (int i = n.Min; i != n.Max; i++)
                    {
                        ulong more = at | Walk(n.Subs[0], at);
                        if (more == at) break;
                        at = more;
                    }
                    return at;
                case EcmaRegexNodeKind.Backref:
                    budget = -1;
                    return 0;
                default:
                    // Assertions and looks take no units.
                    return at;
            }
        }
    }

    /// <summary>
    /// Subset construction over the classes. Anchored and forward states are pending threads in priority order (each closure stops at
    /// its first match, dropping the threads below it), with the word-ness of the unit before and whether they stand at the input's
    /// start; the forward run adds a fresh start behind them at every step. Reverse states are plain sets that every assertion passes.
    /// A row's entry carries bit 31 where a match ends before the unit read (forward), or where the units read may be a whole prefix (reverse).
    /// </summary>
    static (byte[] Classes, int Shift, uint[] Fast, bool[] AtEnd, ushort[] Starts, bool[] Empty)? Construct(EcmaRegexNode root, Mode mode)
    {
        var b = new NfaBuilder();
        int entry = b.Compile(root, b.Add(new NfaState(NfaKind.Match, 0)));
        if (b.Failed) return null;
        var nfa = b.States;
        bool forward = mode == Mode.Forward, ordered = mode != Mode.Reverse;
        bool bounds = ordered && nfa.Exists(s => s.Kind is NfaKind.WordBoundary or NfaKind.NotWordBoundary), bol = nfa.Exists(s => s.Kind == NfaKind.Bol);

        // Units alike in every set's membership, and in word-ness where a boundary reads it, share a class; reps holds one member of each.
        var classes = new byte[128];
        var reps = new List<int>();
        var byKey = new Dictionary<string, int>();
        var key = new char[nfa.Count + 1];
        for (int c = 0; c < 128; c++)
        {
            key[0] = bounds && Utf8Encoding.IsWordUnit(c) ? 'w' : 'n';
            for (int i = 0; i < nfa.Count; i++) key[i + 1] = nfa[i].Kind == NfaKind.Set && nfa[i].Has(c) ? '1' : '0';
            var name = new string(key);
            if (!byKey.TryGetValue(name, out int id)) { byKey[name] = id = reps.Count; reps.Add(c); }
            classes[c] = (byte)id;
        }
        int shift = 0;
        while (1 << shift < reps.Count) shift++;

        var close = new Closure(nfa, ordered);
        var states = new List<(int[] Set, bool Before, bool First)> { ([], false, false) };
        var ids = new Dictionary<string, int>();
        var starts = new ushort[4];
        // Index bit 1 is a word unit before the start and bit 0 the input's start, as AnchoredAutomaton reads them; the reverse run has one start.
        for (int k = 0; k < (ordered ? 4 : 1); k++)
        {
            bool before = k >= 2, first = (k & 1) != 0;
            int id = Intern(forward ? [] : close.Run([entry], first, before, null, false), before, first);
            if (id < 0) return null;
            starts[k] = (ushort)id;
        }

        var fast = new List<uint>();
        var atEnd = new List<bool>();
        for (int s = 0; s < states.Count; s++)
        {
            atEnd.Add(s > 0 && HasMatch(Threads(s, false, true)));
            for (int k = 0; k < 1 << shift; k++)
            {
                uint e = 0;
                if (s > 0 && k < reps.Count)
                {
                    int c = reps[k];
                    bool word = Utf8Encoding.IsWordUnit(c);
                    var threads = Threads(s, word, false);
                    var moved = new List<int>();
                    foreach (int i in threads) if (nfa[i].Kind == NfaKind.Set && nfa[i].Has(c)) moved.Add(nfa[i].Out);
                    var next = close.Run(moved, false, word, null, false);
                    int id = Intern(next, word, false);
                    if (id < 0 || close.Steps < 0) return null;
                    e = (uint)id << shift | (HasMatch(ordered ? threads : next) ? Hit : 0);
                }
                fast.Add(e);
            }
        }
        return (classes, shift, [.. fast], [.. atEnd], starts, [.. states.Select((t, i) => i > 0 && t.Set.Length == 0)]);

        // The state's threads once what follows it is known.
        List<int> Threads(int s, bool after, bool end)
        {
            var (set, before, first) = states[s];
            return close.Run(forward ? [.. set, entry] : [.. set], first, before, after, end);
        }

        // An empty set is the dead state 0 (but for the forward run, where it is a fresh start), except the first one interned, so that
        // the reverse run starts in state 1 even where no prefix can match. -1 once the states run out.
        int Intern(List<int> set, bool before, bool first)
        {
            if (set.Count == 0 && !forward && states.Count > 1) return 0;
            if (!ordered) set.Sort();
            // The context only matters to a pending assertion (a boundary, or a $ with anything behind it), or to the fresh start the forward run adds.
            bool pending = set.Exists(i => nfa[i].Kind is not (NfaKind.Set or NfaKind.Match));
            before &= pending || forward && bounds;
            first &= pending || forward && bol;
            string k = (char)((before ? 1 : 0) | (first ? 2 : 0)) + string.Concat(set.Select(i => (char)i));
            if (!ids.TryGetValue(k, out int id))
            {
                if (states.Count == MaxStates) return -1;
                ids[k] = id = states.Count;
                states.Add(([.. set], before, first));
            }
            return id;
        }

        bool HasMatch(List<int> set) => set.Exists(i => nfa[i].Kind == NfaKind.Match);
    }

    /// <summary>Epsilon closures. Ordered ones visit Out before Alt, so threads come in ECMAScript's priority, and stop at the first match; assertions pass where their context is known and stay pending where a neighbour is not. Unordered ones let every assertion pass.</summary>
    sealed class Closure(List<NfaState> nfa, bool ordered)
    {
        readonly int[] mark = new int[nfa.Count];
        readonly Stack<int> stack = new();
        int generation;

        public long Steps { get; private set; } = MaxSteps;

        public List<int> Run(List<int> from, bool first, bool before, bool? after, bool end)
        {
            var set = new List<int>();
            generation++;
            stack.Clear();
            for (int k = from.Count - 1; k >= 0; k--) stack.Push(from[k]);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                Steps--;
                if (mark[i] == generation) continue;
                mark[i] = generation;
                var s = nfa[i];
                bool pass = !ordered;
                switch (s.Kind)
                {
                    case NfaKind.Split:
                        stack.Push(s.Alt);
                        stack.Push(s.Out);
                        continue;
                    case NfaKind.Bol:
                        // A ^ away from the start is dropped.
                        pass |= first;
                        break;
                    case NfaKind.Eol:
                        pass |= end;
                        if (!pass) set.Add(i);
                        break;
                    case NfaKind.WordBoundary or NfaKind.NotWordBoundary:
                        if (after == null && !pass) set.Add(i);
                        else pass |= after != null && (before != after) == (s.Kind == NfaKind.WordBoundary);
                        break;
                    default:
                        set.Add(i);
                        if (ordered && s.Kind == NfaKind.Match) return set;
                        continue;
                }
                if (pass) stack.Push(s.Out);
            }
            return set;
        }
    }

    // Whether the anchored run's priority is ECMAScript's: no lazy loop and no loop that may repeat an empty body, where the count varies.
    static bool Ordered(EcmaRegexNode n) =>
        (n.Kind != EcmaRegexNodeKind.Repeat || n.Min == n.Max || !n.Lazy && !Nullable(n.Subs[0])) && n.Subs.All(Ordered);

    static bool Nullable(EcmaRegexNode n) => n.Kind switch
    {
        EcmaRegexNodeKind.Char or EcmaRegexNodeKind.Set => false,
        EcmaRegexNodeKind.Cat => n.Subs.All(Nullable),
        EcmaRegexNodeKind.Alt => n.Subs.Any(Nullable),
        EcmaRegexNodeKind.Group => Nullable(n.Subs[0]),
        EcmaRegexNodeKind.Repeat => n.Min == 0 || Nullable(n.Subs[0]),
        _ => true,
    };

    // The tree read backwards: sequences reversed, everything else kept.
    static EcmaRegexNode Backwards(EcmaRegexNode n) => n.Subs.Length == 0 ? n : new(n.Kind)
    {
        CodePoint = n.CodePoint, Set = n.Set, Min = n.Min, Max = n.Max, Lazy = n.Lazy, Group = n.Group, Groups = n.Groups, Fold = n.Fold, Behind = n.Behind, Negative = n.Negative,
        Subs = [.. (n.Kind == EcmaRegexNodeKind.Cat ? Enumerable.Reverse(n.Subs) : n.Subs).Select(Backwards)],
    };

    static bool Context(ushort[] starts) => starts.AsSpan().IndexOfAnyExcept(starts[0]) >= 0;
}
