using System;
using System.Collections.Generic;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Subset-construction DFA over ASCII byte classes for simple patterns. Byte classes
/// keep the transition table small, a build step budget stops a large NFA from
/// exploding into DFA states, and a 256-state cap keeps the table bounded. Anything
/// the table cannot decide is reported as <see cref="DfaResult.Bail"/>.
/// </summary>
internal sealed class Dfa
{
    /// <summary>
    /// State ids 0, 1 and 2 are fixed sink rows. Dead rejects the rest of the input, and Accept
    /// answers Match at once because one match anywhere is enough. Every other id is an interned
    /// subset.
    /// </summary>
    private const byte DfaDead = 0, DfaAccept = 1;

    // States DfaFirst.. are interned subsets; DfaBail marks a transition the DFA cannot decide.
    private const byte DfaBail = 2;

    /// <summary>
    /// Interned subsets start after the three sink rows, so any id below DfaFirst ends the scan in
    /// IsMatch.
    /// </summary>
    private const int DfaFirst = 3;

    // Cap on interned DFA states; state ids must fit in a byte.
    private const int MaxDfaStates = 256;

    /// <summary>
    /// This cap bounds the NFA. NfaBuilder.Add sets Failed once it is reached, and the pattern then
    /// gets no DFA.
    /// </summary>
    private const int MaxNfaStates = 512;

    // Subset construction can be exponential in the NFA-state count; the build step
    // budget bounds construction time.
    private const long MaxDfaSteps = 400000L;

    private int shift; // transition rows are 1 << shift bytes
    private byte start;
    private byte[] trans = System.Array.Empty<byte>();
    /// <summary>
    /// The table is indexed directly by unit value. Class 0 has no ASCII member and always bails,
    /// so bytes 128-255 hand the decision back.
    /// </summary>
    private readonly byte[] classes = new byte[256]; // bytes >= 128 stay in class 0
    private bool empty;
    private bool[] atEnd = System.Array.Empty<bool>();

    private Dfa()
    {
    }

    // Image round trip: Build() decides whether a pattern gets a DFA, but a
    // materialized pattern loads through ReadFrom. The transition table is kept as-is.
    internal void WriteTo(RegexImage.Writer w)
    {
        // ReadFrom reads these fields back in exactly this order, so both methods must change
        // together.
        w.Bytes(this.classes); w.Bytes(this.trans);
        w.Int(this.shift); w.Byte(this.start);
        w.Bools(this.atEnd); w.Bool(this.empty);
    }

    internal static Dfa ReadFrom(ref RegexImage.Reader r)
    {
        byte[] classes = r.Bytes(), trans = r.Bytes();
        int shift = r.Int();
        byte start = r.Byte();
        bool[] atEnd = r.Bools();
        bool empty = r.Bool();
        int n = atEnd.Length;

        // Framing: every class id must fit in a row and every transition target
        // must index a stored state.
        if (!r.Ok || classes.Length != 256 || shift < 0 || shift > 8
            || n == 0 || trans.Length != n << shift || start >= n)
        {
            r.Fail();
            return null;
        }
        foreach (byte c in classes)
        {
            // This guarantees (state << shift) | class never reaches into the next row.
            if (c >= 1 << shift) { r.Fail(); return null; }
        }

        foreach (byte target in trans)
        {
            // Together with the row-length check, this means no transition read in IsMatch can
            // index past the table.
            if (target >= n) { r.Fail(); return null; }
        }

        var dfa = new Dfa
        {
            trans = trans,
            shift = shift,
            start = start,
            atEnd = atEnd,
            empty = empty,
        };
        // The classes field is readonly and preallocated, so the loaded bytes are copied into it
        // rather than assigned.
        classes.CopyTo(dfa.classes, 0);
        return dfa;
    }

    public static Dfa Build(EcmaRegexNode root)
    {
        var b = new NfaBuilder();
        int match = b.Add(new NfaState(NfaKind.Match, 0));
        int entry = b.Compile(root, match);
        if (b.Failed)
        {
            return null;
        }

        var nfa = b.States;
        var d = new DfaBuilder(nfa);

        // Byte classes: bytes with the same word-ness and the same membership in
        // every Set state are interchangeable. Class ids come from a scan over all
        // 128 ascii bytes.
        var dfa = new Dfa();
        // Class 0 is reserved for units with no ASCII byte, so ASCII classes are numbered from 1.
        int classCount = 1;
        var classOf = new Dictionary<string, byte>();
        // The key packs one bit per Set state, eight bits to a char, with the word-ness bit first.
        // With a word bit and 7 Set states, the first char fills and a second, empty one is added
        // after the loop.
        var key = new char[nfa.Count / 8 + 1];
        for (int c = 0; c < 128; c++)
        {
            int acc = Utf8Encoding.IsWordUnit(c) ? 1 : 0;
            int bits = 1;
            int k = 0;
            for (int i = 0; i < nfa.Count; i++)
            {
                if (nfa[i].Kind != NfaKind.Set)
                {
                    continue;
                }

                acc = (acc << 1) | (nfa[i].Has(c) ? 1 : 0);
                if (++bits == 8)
                {
                    key[k++] = (char)acc;
                    acc = 0;
                    bits = 0;
                }
            }

            key[k++] = (char)acc;
            string keyText = new string(key, 0, k);
            if (!classOf.TryGetValue(keyText, out byte id))
            {
                id = (byte)classCount++;
                classOf[keyText] = id;
            }

            dfa.classes[c] = id;
        }

        // This takes the smallest power of two that holds every class id. For 5 classes, shift is
        // 3 and each row is 8 bytes.
        while (1 << dfa.shift < classCount)
        {
            dfa.shift++;
        }

        // There are at most 128 ASCII classes plus class 0, hence 129 slots. The reverse scan
        // leaves the lowest byte of each class as its representative.
        var firstOfClass = new int[129];
        for (int c = 127; c >= 0; c--)
        {
            firstOfClass[dfa.classes[c]] = c;
        }

        // The closure of the NFA entry away from the start of the input, added to
        // every step so that a match may begin at any position.
        var restart = new List<int>();
        // Merging this restart closure into every step lets a match begin at any offset without a
        // separate outer loop.
        d.Closure(restart, new[] { entry }, atStart: false, atEnd: false,
            wordBefore: null, wordAfter: null);

        // The closure of the NFA entry on empty input decides the empty-input answer.
        var emptyClosure = new List<int>();
        d.Closure(emptyClosure, new[] { entry }, atStart: true, atEnd: true,
            wordBefore: false, wordAfter: false);
        dfa.empty = d.HasMatch(emptyClosure);

        var ids = new Dictionary<string, byte>();
        var sets = new List<int[]> { System.Array.Empty<int>(), System.Array.Empty<int>(), System.Array.Empty<int>() };
        int stride = 1 << dfa.shift;
        var trans = new List<byte>(DfaFirst * stride);
        var atEnd = new List<bool>();
        var wordBefore = new List<bool>();
        var atStart = new List<bool>();

        // Rows 0-2 are the sink rows. The Dead row stays all zero, so it loops to itself.
        trans.AddRange(new byte[DfaFirst * stride]);

        for (int cls = 0; cls < stride; cls++)
        {
            trans[DfaAccept * stride + cls] = DfaAccept;
            trans[DfaBail * stride + cls] = DfaBail;
        }

        atEnd.Add(false);
        atEnd.Add(false);
        atEnd.Add(false);
        wordBefore.Add(false);
        wordBefore.Add(false);
        wordBefore.Add(false);
        atStart.Add(false);
        atStart.Add(false);
        atStart.Add(false);

        // Each DFA state is a set of NFA states together with the word-ness of the
        // previous byte and whether it sits at the start of the input. Class 0 and
        // unused class ids have no ascii byte and always bail.
        var startClosure = new List<int>();
        d.Closure(startClosure, new[] { entry }, atStart: true, atEnd: false, wordBefore: false, wordAfter: null);
        // Only the start state carries atStart, so ^ can pass only before the first unit.
        byte? startId = Intern(d, ids, sets, trans, atEnd, wordBefore, atStart, stride, startClosure, false, true);
        if (!startId.HasValue)
        {
            return null;
        }

        dfa.start = startId.Value;
        var landing = new List<int>();
        // sets grows while Intern adds states, so this loop is also the worklist. It ends when no
        // new subset appears.
        for (int state = DfaFirst; state < sets.Count; state++)
        {
            for (int cls = 0; cls < stride; cls++)
            {
                // Class ids from classCount up to stride - 1 have no byte. Class 0 has no ASCII
                // byte. Both always bail.
                if (cls == 0 || cls >= classCount)
                {
                    trans[state * stride + cls] = DfaBail;
                    continue;
                }

                int c = firstOfClass[cls];
                bool word = Utf8Encoding.IsWordUnit(c);
                landing.Clear();
                d.Closure(landing, sets[state], atStart[state], atEnd: false, wordBefore: wordBefore[state], wordAfter: word);
                // The closure is taken with wordAfter known before the byte is consumed. A Match
                // reached here means a match ends just before this byte, so the transition
                // accepts.
                if (d.HasMatch(landing))
                {
                    trans[state * stride + cls] = DfaAccept;
                    continue;
                }

                var moved = new List<int>();
                foreach (int s in landing)
                {
                    if (nfa[s].Kind == NfaKind.Set && nfa[s].Has(c))
                    {
                        moved.Add(nfa[s].Out);
                    }
                }

                moved.AddRange(restart);
                var next = new List<int>();
                d.Closure(next, moved, atStart: false, atEnd: false, wordBefore: word, wordAfter: null);
                byte? id = Intern(d, ids, sets, trans, atEnd, wordBefore, atStart, stride, next, word, false);
                // Steps is checked after every transition. Once it goes negative, construction
                // stops and the pattern gets no DFA.
                if (!id.HasValue || d.Steps < 0)
                {
                    return null; // state-count cap or construction budget reached
                }

                trans[state * stride + cls] = id.Value;
            }
        }

        dfa.trans = trans.ToArray();
        dfa.atEnd = atEnd.ToArray();
        return dfa;
    }

    // Runs the table over the input; Bail when a unit falls outside the class table
    // or reaches a transition the DFA cannot decide.
    public DfaResult IsMatch<TUnit, TEncoding>(ReadOnlySpan<TUnit> input)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        if (input.Length == 0)
        {
            return empty ? DfaResult.Match : DfaResult.NoMatch;
        }

        int state = start;
        // If the start closure already accepts, a match exists at offset 0 whatever follows.
        if (state == DfaAccept)
        {
            return DfaResult.Match;
        }

        var enc = default(TEncoding);
        var tr = trans;
        var cls = classes;
        int sh = shift;
        for (int i = 0; i < input.Length; i++)
        {
            int c = enc.Unit(input, i);
            if (c >= 256)
            {
                return DfaResult.Bail; // outside the class table
            }

            // Because every class id is below 1 << sh, the OR acts as an addition into the row.
            state = tr[(state << sh) | cls[c]];
            if (state >= DfaFirst)
            {
                continue;
            }

            return state == DfaBail ? DfaResult.Bail : (state == DfaAccept ? DfaResult.Match : DfaResult.NoMatch);
        }

        // atEnd was computed with $ passing and the following position treated as non-word, so it
        // gives the answer at end of input.
        return atEnd[state] ? DfaResult.Match : DfaResult.NoMatch;
    }

    private static byte? Intern(DfaBuilder d, Dictionary<string, byte> ids, List<int[]> sets, List<byte> trans, List<bool> atEnd, List<bool> wordBefore, List<bool> atStart, int stride, List<int> set, bool word, bool start)
    {
        // Accepting subsets all collapse into the Accept sink, and empty subsets into Dead, so
        // neither takes a state id.
        if (d.HasMatch(set))
        {
            return DfaAccept;
        }

        if (set.Count == 0)
        {
            return DfaDead;
        }

        // Sorting makes the key independent of closure order. Closure marks visited states, so a
        // set has no duplicates.
        set.Sort();
        var keyChars = new char[set.Count + 1];
        // The first char encodes the previous byte's word-ness and the start flag: 'n', 'w', 'p'
        // or 'y'. The same NFA set under different boundary context becomes a separate state.
        keyChars[0] = (char)((word ? 'w' : 'n') + (start ? 2 : 0));
        for (int i = 0; i < set.Count; i++)
        {
            // NFA indices are below 512, so each fits in one char.
            keyChars[i + 1] = (char)set[i];
        }

        string k = new string(keyChars);
        if (ids.TryGetValue(k, out byte id))
        {
            return id;
        }

        // This cap keeps every id within a byte. A null result makes Build return no DFA.
        if (sets.Count >= MaxDfaStates)
        {
            return null;
        }

        id = (byte)sets.Count;
        ids[k] = id;
        sets.Add(set.ToArray());
        wordBefore.Add(word);
        atStart.Add(start);
        // This is a placeholder row, filled in when the worklist loop reaches the new state.
        for (int i = 0; i < stride; i++)
        {
            trans.Add(DfaDead);
        }

        var closure = new List<int>();
        d.Closure(closure, set, atStart: start, atEnd: true, wordBefore: word, wordAfter: false);
        atEnd.Add(d.HasMatch(closure));
        return id;
    }

    internal enum NfaKind : byte { Set, Split, Bol, Eol, WordBoundary, NotWordBoundary, Match }

    // Out is the transition target for Set and the epsilon out-edge for Split,
    // Bol, Eol and WordBoundary; Alt is the second epsilon out-edge of Split.
    // Only Match is accepting. Set membership covers codepoints 0-127.
    internal struct NfaState
    {
        public NfaState(NfaKind kind, int output)
        {
            Kind = kind;
            Out = output;
        }

        public NfaKind Kind { readonly get; set; }

        public ulong Set0 { readonly get; set; } // codepoints 0-63

        public ulong Set1 { readonly get; set; } // codepoints 64-127

        public int Out { readonly get; set; }

        public int Alt { readonly get; set; }

        public readonly bool Has(int c) => c < 64 ? (Set0 & (1UL << c)) != 0 : (Set1 & (1UL << (c - 64))) != 0;
    }

    internal sealed class NfaBuilder
    {
        public bool Failed { get; set; }

        public List<NfaState> States { get; } = new();

        public int Add(NfaState s)
        {
            // On failure this returns 0, which is a real state index (the Match state). Callers
            // must check Failed rather than trust the result.
            if (States.Count >= MaxNfaStates)
            {
                Failed = true;
                return 0;
            }

            States.Add(s);
            return States.Count - 1;
        }

        /// <summary>
        /// Compiles <paramref name="n"/> so that it continues into <paramref name="next"/>
        /// and returns its entry state; an empty pattern compiles to no states.
        /// Unsupported constructs set <see cref="Failed"/>.
        /// </summary>
        public int Compile(EcmaRegexNode n, int next)
        {
            if (Failed)
            {
                return 0;
            }

            switch (n.Kind)
            {
                case EcmaRegexNodeKind.Empty:
                    return next;

                case EcmaRegexNodeKind.Char:
                    NfaState chr = new NfaState(NfaKind.Set, next);
                    // A code point outside 0-127 leaves both masks empty, so the state never
                    // matches.
                    if (n.CodePoint >= 0 && n.CodePoint < 128)
                    {
                        if (n.CodePoint < 64)
                        {
                            chr.Set0 = 1UL << n.CodePoint;
                        }
                        else
                        {
                            chr.Set1 = 1UL << (n.CodePoint - 64);
                        }
                    }

                    return Add(chr);

                case EcmaRegexNodeKind.Set:
                    CharSet charSet = new CharSet(n.Set);
                    return Add(new NfaState(NfaKind.Set, next) { Set0 = charSet.Ascii0, Set1 = charSet.Ascii1 });

                case EcmaRegexNodeKind.Cat:
                    // The pattern is compiled back to front because each part needs the entry of
                    // what follows it.
                    for (int i = n.Subs.Length - 1; i >= 0; i--)
                    {
                        next = Compile(n.Subs[i], next);
                    }

                    return next;

                case EcmaRegexNodeKind.Alt:
                    {
                        // This builds a right-nested chain of Splits. Out leads to the earlier
                        // alternative and Alt to the rest.
                        int alt = Compile(n.Subs[n.Subs.Length - 1], next);
                        for (int i = n.Subs.Length - 2; i >= 0; i--)
                        {
                            int head = Compile(n.Subs[i], next);
                            alt = Add(new NfaState(NfaKind.Split, head) { Alt = alt });
                        }

                        return alt;
                    }

                case EcmaRegexNodeKind.Group:
                    return Compile(n.Subs[0], next);

                case EcmaRegexNodeKind.Repeat:
                    EcmaRegexNode body = n.Subs[0];

                    if (n.Max == -1)
                    {
                        // The Split is added before the body so the body can loop back to it. Its
                        // Out is patched once the body's entry is known.
                        int split = Add(new NfaState(NfaKind.Split, 0) { Alt = next });
                        if (Failed)
                        {
                            return 0;
                        }

                        int head = Compile(body, split);
                        NfaState w = States[split];
                        w.Out = head;
                        States[split] = w;
                        next = split;
                    }
                    else
                    {
                        // Each optional copy is guarded by a Split that may skip all remaining
                        // copies. For {2,4}, two optional copies are built here and two mandatory
                        // ones below.
                        for (int i = n.Min; i < n.Max && !Failed; i++)
                        {
                            int head = Compile(body, next);
                            next = Add(new NfaState(NfaKind.Split, head) { Alt = next });
                        }
                    }

                    // Mandatory copies are prepended last so they run first.
                    for (int i = 0; i < n.Min && !Failed; i++)
                    {
                        next = Compile(body, next);
                    }

                    return next;
                case EcmaRegexNodeKind.Bol:
                    return Add(new NfaState(NfaKind.Bol, next));
                case EcmaRegexNodeKind.Eol:
                    return Add(new NfaState(NfaKind.Eol, next));

                case EcmaRegexNodeKind.WordBoundary:
                    // A case-folded boundary is outside this fast path and falls through to
                    // Failed.
                    if (!n.Fold)
                    {
                        return Add(new NfaState(NfaKind.WordBoundary, next));
                    }

                    break;

                case EcmaRegexNodeKind.NotWordBoundary:
                    if (!n.Fold)
                    {
                        return Add(new NfaState(NfaKind.NotWordBoundary, next));
                    }

                    break;
            }

            // Every other construct is outside this fast path.
            Failed = true;
            return 0;
        }
    }

    // Generational visited marks keep each closure linear: a clear buffer would be
    // quadratic in the NFA size.
    private sealed class DfaBuilder
    {
        private readonly uint[] mark;

        private readonly Stack<int> stack = new();

        private uint generation;

        public DfaBuilder(List<NfaState> nfa)
        {
            this.Nfa = nfa;
            this.Steps = MaxDfaSteps;
            this.mark = new uint[nfa.Count];
        }

        public List<NfaState> Nfa { get; }

        public long Steps { get; private set; }

        /// <summary>
        /// Epsilon closure of a set under boundary conditions: word assertions with
        /// both neighbours known evaluate exactly, otherwise they stay in the set;
        /// ^ passes only at the start; $ passes at the end and otherwise stays in the set.
        /// </summary>
        public void Closure(List<int> set, IEnumerable<int> from, bool atStart, bool atEnd, bool? wordBefore, bool? wordAfter)
        {
            this.generation++;
            this.stack.Clear();
            foreach (int s in from)
            {
                this.stack.Push(s);
            }

            while (this.stack.Count > 0)
            {
                int i = this.stack.Pop();
                // Every pop costs a step, including revisits, so Steps bounds total work across
                // all closures.
                this.Steps--;
                if (this.mark[i] == this.generation)
                {
                    continue;
                }

                this.mark[i] = this.generation;
                NfaState s = this.Nfa[i];

                switch (s.Kind)
                {
                    case NfaKind.Split:
                        this.stack.Push(s.Out);
                        this.stack.Push(s.Alt);
                        break;

                    case NfaKind.Bol:
                        // A Bol away from the start is simply dropped, because that path is dead.
                        if (atStart)
                        {
                            this.stack.Push(s.Out);
                        }

                        break;

                    case NfaKind.Eol:
                        if (atEnd)
                        {
                            this.stack.Push(s.Out);
                        }
                        else
                        {
                            // A $ that is not at the end stays in the set as a pending assertion
                            // rather than being discarded.
                            set.Add(i);
                        }

                        break;

                    case NfaKind.WordBoundary:
                    case NfaKind.NotWordBoundary:
                        // When either neighbour is unknown, the assertion is kept unresolved for a
                        // later closure.
                        if (wordBefore == null || wordAfter == null)
                        {
                            set.Add(i);
                            break;
                        }

                        // A boundary passes when the word-ness of the two neighbours differs; a
                        // non-boundary passes when it is the same.
                        if ((wordBefore != wordAfter) == (s.Kind == NfaKind.WordBoundary))
                        {
                            this.stack.Push(s.Out);
                        }

                        break;

                    default:
                        set.Add(i);
                        break;
                }
            }
        }

        public bool HasMatch(List<int> set)
        {
            foreach (int i in set)
            {
                if (this.Nfa[i].Kind == NfaKind.Match)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
