/*
 * Turns a parsed pattern tree into a flat instruction array and a Program that carries search
 * hints derived from the same tree. Compile first rewrites the tree with Simplify, then fills the
 * capture-slot map and the memo switch, and only then calls Emit, because group, backreference and
 * memo-point emission read both. Emit and EmitRepeat append to the instance's lists of
 * instructions, memo points, literals and cached classes, and patch jump targets once their
 * destinations exist. After a final Match, three passes run over the array: Needs writes minimum
 * remaining lengths onto Loop instructions, Quicks computes next-character sets, and SetAtomic
 * uses those sets to mark greedy repeats atomic. The hint finders then inspect the simplified tree
 * in a fixed order, and each later one runs only when the earlier ones found nothing.
 */
using System.Buffers;
using System.Text;
using System.Text.RegularExpressions;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Compiles an <see cref="EcmaRegexNode"/> tree into an instruction
/// <see cref="Program"/>: capture tracking, empty-body guards and
/// bounded loop counters, together with the search hints the matcher
/// uses to skip ahead. All character data stays in UTF-16 code units.
/// </summary>
internal sealed class Compiler
{
    /// <summary>
    /// More than this many enclosing loops makes Point give up; the product with 32, which is 64,
    /// also caps bounded repeats in RequiredLiteralParts, LiteralAfterLoop, FixedCharacterCount and
    /// RequiredAlternation.
    /// </summary>
    public const int MaxMemoLoops = 2;
    /// <summary>
    /// Sentinel length 1073741824 meaning no path reaches Match; Needs, MinLength and TimesNeed
    /// saturate at it instead of overflowing.
    /// </summary>
    public const long NoMatch = 1L << 30;

    /// <summary>
    /// Emitted instructions in program order; an instruction's index is its pc, and SetX, SetY and
    /// SetSplit patch entries in place.
    /// </summary>
    private readonly List<Inst> insts = [];
    /// <summary>
    /// Group number to capture slot. Only groups present here get SaveTmp/Capture instructions; all
    /// others are emitted as plain bodies.
    /// </summary>
    private readonly Dictionary<int, int> tracked = [];
    /// <summary>
    /// The memo point chosen for an alternation's first Split, a single-unit Rep or a `?` repeat;
    /// it is 0 when Point declined.
    /// </summary>
    private readonly Dictionary<EcmaRegexNode, int> pointOf = [];
    /// <summary>
    /// Memo points in creation order; Point returns the new count, so point n lives at index n - 1
    /// and 0 means none.
    /// </summary>
    private readonly List<MemoPoint> points = [];
    /// <summary>
    /// Loops enclosing the code being emitted, outermost first; EmitRepeat pushes and pops around a
    /// body, and lookaround bodies see it empty.
    /// </summary>
    private readonly List<LoopContext> open = [];
    /// <summary>
    /// Parallel to utf16Literals: Literal adds to both, so one index names the same text in either
    /// encoding.
    /// </summary>
    private readonly List<byte[]> utf8Literals = [];
    private readonly List<string> utf16Literals = [];
    /// <summary>
    /// Keyed by the identity of the range array, not its contents, so a node and its clones (which
    /// share the array) map to one CharSet.
    /// </summary>
    private readonly Dictionary<int[], CharSet> sets =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Selects code-point or code-unit backreference instructions and decides in
    /// FixedCharacterCount whether a class can span two UTF-16 units.
    /// </summary>
    private readonly bool unicode;

    /// <summary>
    /// Counter of counted loops; each general EmitRepeat takes the next number, and the total goes
    /// to the Program.
    /// </summary>
    private int loops;
    /// <summary>
    /// Set by Compile before emission; when false, Point always returns 0, so no memo points exist
    /// in programs with backreferences.
    /// </summary>
    private bool memo;

    private Compiler(bool unicode)
    {
        this.unicode = unicode;
    }

    /// <summary>
    /// The order of steps matters: the tree is simplified before backreferences are counted, slots
    /// and memo are fixed before Emit, and SetAtomic consumes the Quick array that SetQuick
    /// produced.
    /// </summary>
    public static Program Compile(
        EcmaRegexNode root,
        bool unicode,
        int groupCount,
        bool trackAll)
    {
        // Simplify rewrites child arrays in place and may return a different root node, so only
        // the returned tree is used from here on.
        List<int> open = [];
        root = Simplify(root, open);

        Compiler compiler = new(unicode);

        // Collected after Simplify, so backreferences emptied there (those inside every group they
        // name) no longer count.
        List<int> backrefs = [];
        CollectBackrefs(root, backrefs);

        // With trackAll, group g gets slot g - 1 for every group from 1 to groupCount.
        if (trackAll)
        {
            for (int group = 1; group <= groupCount; ++group)
            {
                compiler.tracked[group] = group - 1;
            }
        }
        else
        {
            // Only back-referenced groups get slots, numbered densely in ascending group order
            // with duplicates skipped; for example backrefs [3, 1, 3] sort to [1, 3, 3] and give
            // {1: 0, 3: 1}.
            backrefs.Sort();
            int target = 0;
            for (int i = 0; i < backrefs.Count; ++i)
            {
                if (i == 0 || backrefs[i] != backrefs[i - 1])
                {
                    compiler.tracked[backrefs[i]] = target++;
                }
            }
        }

        // Memo points are recorded only when no backreference survived simplification.
        compiler.memo = backrefs.Count == 0;

        // Match is appended last, so every path ends there; Needs and Quicks treat it as the
        // terminal, and SetAtomic always finds a successor for any Rep.
        compiler.Emit(root, back: false);
        compiler.Add(new(Op.Match));

        // The passes below write Need and Atomic into this array, and the Program receives this
        // array, not the compiler's list.
        Inst[] insts = [.. compiler.insts];
        int need = Compiler.SetNeeds(insts);
        Quick[] quicks = Compiler.SetQuick(insts);
        Compiler.SetAtomic(insts, quicks);

        // A pattern whose every alternative starts with `^` is
        // anchored; alternations with an unanchored alternative are
        // not.
        bool startsAtBol = Compiler.StartsAtBol(root);
        // The -1, empty and null defaults mean no hint and reach the Program unchanged when the
        // search below is skipped.
        string prefix = string.Empty;
        CharSet? startClass = null;
        string required = string.Empty;
        int requiredOffset = -1, requiredOffsetUtf8 = -1, requiredCount = -1, requiredCountMax = -1;
        int[][] caseForms = [];
        string afterLoop = string.Empty;
        CharSet afterLoopClass = null!;
        int afterLoopMin = 0, afterLoopMax = -1;
        AlternationSearch? afterLoopAlternation = null;
        CharSet[] afterLoopSets = [];
        int[] afterLoopMins = [];
        AlternationSearch? requiredAlternation = null;
        int requiredAlternationLo = 0, requiredAlternationHi = 0;
        // An anchored pattern gets none of these search hints.
        if (!startsAtBol)
        {
            StringBuilder literalPrefix = new();
            Compiler.LiteralPrefix(root, literalPrefix);
            prefix = literalPrefix.ToString();
            // Each finder below runs only when the finders before it produced nothing, so at most
            // one of the required, case-form, after-loop and required-alternation hints is set.
            if (prefix.Length == 0)
            {
                List<int> first = [];
                // A false result means every match consumes a character drawn from the collected
                // ranges; true (may match empty) or null (for example after a backreference)
                // leaves no start class.
                if (Compiler.FirstChars(compiler, root, first) == false)
                {
                    startClass =
                        new(EcmaRegexUnicode.SetOf([.. first], first.Count));
                }

                // A required literal means matching positions before
                // it produce nothing — the search may advance to it.
                required = Compiler.RequiredLiteral(
                    root,
                    unicode,
                    out requiredOffset,
                    out requiredOffsetUtf8,
                    out requiredCount,
                    out requiredCountMax);

                // A one-character required literal tells the search
                // little beyond a small start class.
                if (required.Length == 1 && startClass is
                    {
                        Count: <= 8,
                    })
                {
                    // All four values are reset together so the Program never sees a literal
                    // without its offsets, or offsets without a literal.
                    required = string.Empty;
                    requiredOffset = -1;
                    requiredOffsetUtf8 = -1;
                    requiredCount = -1;
                    requiredCountMax = -1;
                }

                if (required.Length == 0)
                {
                    caseForms = CaseForms(root);
                }

                // The after-loop search is skipped when backreferences are present, as well as
                // when either earlier hint exists.
                if (required.Length == 0 && caseForms.Length == 0 && backrefs.Count == 0)
                {
                    afterLoop = Compiler.LiteralAfterLoop(
                        root,
                        compiler,
                        out afterLoopClass,
                        out afterLoopMin,
                        out afterLoopMax,
                        out afterLoopAlternation,
                        out afterLoopSets,
                        out afterLoopMins);
                }

                // Root alternations that are plain literals or case forms are handled by SetShape
                // below, so the required alternation is sought only when both are absent.
                if (required.Length == 0 && caseForms.Length == 0 && afterLoop.Length == 0 &&
                    afterLoopAlternation is null && Compiler.LiteralAlternatives(root).Length == 0 &&
                    Compiler.CaseAlternatives(root).Length == 0)
                {
                    requiredAlternation = Compiler.RequiredAlternation(
                        root, unicode, out requiredAlternationLo, out requiredAlternationHi);
                }
            }
        }

        // A program that starts with an unbounded single-character
        // repeat (after capture saves) names that repeat's class.
        bool skipRun = false;
        // With no after-loop hint, a leading unbounded single-character repeat reuses
        // afterLoopClass/afterLoopMin, flagged by skipRun. The loop skips the SaveTmp
        // instructions that open captures ahead of it.
        if (backrefs.Count == 0 && afterLoop.Length == 0 && afterLoopAlternation is null)
        {
            // Skips the SaveTmp instructions that open captures, which come before the first
            // consuming instruction.
            int first = 0;
            while (first < insts.Length && insts[first].Op == Op.SaveTmp)
            {
                first++;
            }

            // Only a greedy Rep with Max < 0 (unbounded) and a class qualifies; a
            // single-character Rep has a null Set.
            if (first < insts.Length && insts[first].Op == Op.Rep && insts[first].Max < 0 && insts[first].Set is not null)
            {
                // The after-loop class and minimum are reused here with no literal; the skipRun
                // flag marks this reuse.
                skipRun = true;
                afterLoopClass = insts[first].Set!;
                afterLoopMin = insts[first].Min;
            }
        }

        // Arguments are positional and must follow the constructor's parameter order; the fourth
        // is the inverse of unicode.
        Program program = new(
            insts,
            compiler.tracked.Count,
            compiler.loops,
            !unicode,
            startsAtBol,
            prefix,
            need,
            [.. compiler.points],
            quicks,
            startClass,
            [.. compiler.utf8Literals],
            [.. compiler.utf16Literals],
            required,
            requiredOffset,
            caseForms,
            requiredOffsetUtf8,
            afterLoopClass,
            afterLoopMin,
            afterLoop,
            skipRun,
            requiredCount,
            afterLoopMax,
            afterLoopAlternation,
            requiredCountMax,
            afterLoopSets,
            afterLoopMins,
            requiredAlternation,
            requiredAlternationLo,
            requiredAlternationHi);

        // The shape comes from the root literal alternatives or, failing those, case alternatives,
        // and ForwardSearch below depends on it.
        program.SetShape(LiteralAlternatives(root), CaseAlternatives(root));

        // Requires that the first instruction is the non-folding WordBoundary, that something
        // follows it, and that the start class is ASCII-only with every member a word unit.
        program.LeadingWordBoundary = insts.Length > 1 &&
            insts[0].Op == Op.WordBoundary &&
            startClass is { HasNonAscii: false } &&
            IsWordSubset(startClass);

        // The after-loop sets are filled only by LiteralAfterLoop's unbounded path. Any() over no
        // leading assertions is false, so the flag needs at least one leading assertion that is
        // not a word boundary, or a word boundary where some run class has non-ASCII or non-word
        // members.
        program.AfterLoopEveryStart =
            afterLoop.Length > 0 &&
            program.AfterLoopSets.Length > 0 &&
            Compiler.LeadingAssertions(root).Any(
                kind => kind != EcmaRegexNodeKind.WordBoundary
                    || program.AfterLoopSets.Any(
                        set => set.HasNonAscii || !Compiler.IsWordSubset(set)));

        program.Root = root;

        // Scans every instruction's class, including those of Set and Rep instructions.
        bool lineRestSet = false;
        foreach (Inst inst in insts)
        {
            lineRestSet |= inst.Set is { IsLineRest: true };
        }

        // True when any class or alternation search in the program carries line-rest or extra data
        // in either encoding.
        program.UsesCursor =
            lineRestSet ||
            program.ShapeSet is { IsLineRest: true } ||
            program.CaseExtrasUtf16 is not null ||
            program.CaseExtrasUtf8 is not null ||
            program.Alternation?.ExtrasUtf16 is not null ||
            program.Alternation?.ExtrasUtf8 is not null ||
            program.RequiredAlternation?.ExtrasUtf16 is not null ||
            program.RequiredAlternation?.ExtrasUtf8 is not null ||
            program.AfterLoopAlternation?.ExtrasUtf16 is not null ||
            program.AfterLoopAlternation?.ExtrasUtf8 is not null;

        // The Program keeps the compiler's own dictionaries, not copies.
        program.TrackedGroups = compiler.tracked;
        program.PointOf = compiler.pointOf;
        program.Unicode = unicode;

        // Patterns without backreferences and of moderate depth also
        // get the automaton.
        if (backrefs.Count == 0 && ShallowerThan(root, 64))
        {
            // The automaton path receives the simplified tree; trees 64 or more levels deep (see
            // ShallowerThan) and patterns with backreferences get none.
            program.AutomatonRoot = root;

            // The forward search is used only when no other search
            // hint applies.
            program.ForwardSearch =
                !startsAtBol &&
                prefix.Length == 0 &&
                caseForms.Length == 0 &&
                required.Length == 0 &&
                afterLoop.Length == 0 &&
                afterLoopAlternation is null &&
                requiredAlternation is null &&
                program.Shape == SimpleShape.None;

            // Each tuple holds the terms before the literal or leading run, the terms from it
            // onward, and the length of that run.
            List<(EcmaRegexNode[], EcmaRegexNode[], int)>? windows = null;
            // Windows come either from a required literal with a bounded variable offset
            // (requiredCountMax >= 0), or from a required alternation followed by more required
            // input.
            if (requiredCountMax >= 0 && required.Length > 0)
            {
                // The literal case applies only when an optional span made the count bounded but
                // variable (countMax >= 0).
                windows = WindowParts(root, unicode, false);
            }
            else if (requiredAlternation is not null && requiredAlternationHi > 0)
            {
                // A positive hi means at least one arm reached its literal after some characters.
                windows = WindowParts(root, unicode, true);
            }

            if (windows is not null)
            {
                program.WindowPrefixes = [.. windows.Select(part => part.Item1)];
                program.HasWindow = true;
                // A rest node is built only when some part has terms after its leading run or
                // literal; for each part it is the concatenation of those text terms.
                if (windows.Any(part => part.Item2.Length > part.Item3))
                {
                    program.WindowRest = new EcmaRegexNode(
                        EcmaRegexNodeKind.Alt)
                    {
                        Subs = [.. windows.Select(part =>
                            new EcmaRegexNode(EcmaRegexNodeKind.Cat)
                            {
                                Subs = part.Item2,
                            })],
                    };
                }
            }
        }

        return program;
    }

    // Whether the node tree is shallower than the limit.
    private static bool ShallowerThan(EcmaRegexNode n, int limit)
    {
        // Each level lowers the limit by one, so a chain of k nodes passes only when the limit is
        // at least k; a leaf passes with limit 1 and fails with 0.
        if (limit <= 0)
        {
            return false;
        }

        foreach (EcmaRegexNode child in n.Subs)
        {
            if (!Compiler.ShallowerThan(child, limit - 1))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The pre-pass: backreferences inside every group they refer to
    /// are empty, repeats of non-consuming bodies are reduced, nested
    /// concatenations are flattened and small fixed repeats are
    /// unrolled. The open-group list tracks the enclosing captures.
    /// </summary>
    public static EcmaRegexNode Simplify(EcmaRegexNode n, List<int> open)
    {
        DeepStack.Ensure();
        // A backreference whose every group still encloses it can only see an empty capture and
        // becomes Empty; a backreference naming no groups also becomes Empty.
        if (n.Kind == EcmaRegexNodeKind.Backref)
        {
            bool allOpen = true;
            foreach (int group in n.Groups)
            {
                if (!open.Contains(group))
                {
                    allOpen = false;
                    break;
                }
            }

            return allOpen
                ? new(EcmaRegexNodeKind.Empty)
                : n;
        }

        // Leaves are returned unchanged; only nodes with children are rewritten.
        if (n.Subs.Length == 0)
        {
            return n;
        }

        // Capturing groups are pushed while their children are simplified, so a backreference
        // inside `(a\1)` sees group 1 open.
        bool capturing = n.Kind == EcmaRegexNodeKind.Group && n.Group > 0;
        if (capturing)
        {
            open.Add(n.Group);
        }

        // Children are simplified first, so nested concatenations are already flat and one level
        // of flattening below suffices.
        for (int i = 0; i < n.Subs.Length; ++i)
        {
            n.Subs[i] = Compiler.Simplify(n.Subs[i], open);
        }

        if (capturing)
        {
            open.RemoveAt(open.Count - 1);
        }

        if (n.Kind == EcmaRegexNodeKind.Cat &&
            Array.Exists(n.Subs, sub => sub.Kind == EcmaRegexNodeKind.Cat))
        {
            // No grouping visible in the output, and no state beyond
            // the list, so flattening is always legal.
            List<EcmaRegexNode> subs = [];
            foreach (EcmaRegexNode sub in n.Subs)
            {
                if (sub.Kind == EcmaRegexNodeKind.Cat)
                {
                    subs.AddRange(sub.Subs);
                }
                else
                {
                    subs.Add(sub);
                }
            }

            n.Subs = [.. subs];
        }

        // A repeat whose body consumes nothing reduces to Empty when Min is 0 and to a single body
        // otherwise; `(?:\b)*` becomes Empty and `(?:\b){2,}` becomes `\b`. A `{0}` repeat is left
        // for EmitRepeat, which emits nothing.
        if (n.Kind == EcmaRegexNodeKind.Repeat &&
            n.Max != 0 &&
            !Compiler.Consumes(n.Subs[0]))
        {
            return n.Min == 0
                ? new(EcmaRegexNodeKind.Empty)
                : n.Subs[0];
        }

        // Exact repeats of a single character or class are unrolled
        // up to 32 copies.
        if (n.Kind == EcmaRegexNodeKind.Repeat &&
            n.Min == n.Max &&
            n.Max >= 2 &&
            n.Max <= 32 &&
            (n.Subs[0].Kind == EcmaRegexNodeKind.Char ||
            n.Subs[0].Kind == EcmaRegexNodeKind.Set))
        {
            // For example `a{3}` becomes the concatenation a, a, a, which the parent's Cat
            // emission may then merge into one literal.
            return Compiler.Unroll(n);
        }

        // Short repeats of small consuming bodies without captures
        // are unrolled too.
        if (n.Kind == EcmaRegexNodeKind.Repeat &&
            n.Max > 0 &&
            n.Max <= 4 &&
            n.Min >= 1 &&
            !Compiler.Nullable(n.Subs[0]) &&
            !Compiler.HasCapture(n.Subs[0]) && Size(n.Subs[0]) <= 32 &&
            n.Subs[0].Kind is EcmaRegexNodeKind.Cat or
                EcmaRegexNodeKind.Alt or
                EcmaRegexNodeKind.Group)
        {
            // For example `(?:ab){1,3}` becomes `ab(?:ab(?:ab)?)?`.
            return Compiler.Unroll(n);
        }

        return n;
    }

    /// <summary>
    /// Callers guarantee Min &gt;= 1, so subs is never empty; each copy is a deep clone so later
    /// in-place rewrites cannot reach another copy.
    /// </summary>
    private static EcmaRegexNode Unroll(EcmaRegexNode n)
    {
        EcmaRegexNode body = n.Subs[0];
        List<EcmaRegexNode> subs = [];
        for (int i = 0; i < n.Min; i++)
        {
            subs.Add(Compiler.Clone(body));
        }

        // Trace for Min 1, Max 3: i = 3 builds `(?:c)?`, i = 2 wraps it into `(?:c(?:c)?)?`, and
        // subs becomes [c, that chain]. Every optional layer keeps the original laziness.
        if (n.Max > n.Min)
        {
            // `c{min,max}` is `c{min} (?:c (?:c …)?)?`: an optional chain
            // built from the inside out so the copies nest
            // and `c` clones stay unshared.
            EcmaRegexNode? chain = null;
            for (int i = n.Max; i > n.Min; i--)
            {
                EcmaRegexNode copy = Compiler.Clone(body);
                EcmaRegexNode inner = chain is null
                    ? copy
                    : new(EcmaRegexNodeKind.Cat)
                    {
                        Subs =
                        [
                            copy, chain,
                        ],
                    };
                chain = new(EcmaRegexNodeKind.Repeat)
                {
                    Min = 0,
                    Max = 1,
                    Lazy = n.Lazy,
                    Subs =
                    [
                        inner,
                    ],
                };
            }

            // The loop above ran at least once because Max > Min, so chain is set.
            subs.Add(chain!);
        }

        // A single copy (as for `{1,1}`) is returned directly without a Cat wrapper.
        return subs.Count == 1
            ? subs[0]
            : new(EcmaRegexNodeKind.Cat)
            {
                Subs = [.. subs],
            };
    }


    /// <summary>
    /// Copies every scalar field, while Set and Groups arrays stay shared with the source, which
    /// keeps the Class cache hitting the same CharSet for all copies.
    /// </summary>
    private static EcmaRegexNode Clone(EcmaRegexNode n)
    {
        EcmaRegexNode clone = new(n.Kind)
        {
            CodePoint = n.CodePoint,
            Set = n.Set,
            Min = n.Min,
            Max = n.Max,
            Lazy = n.Lazy,
            Group = n.Group,
            Groups = n.Groups,
            Name = n.Name,
            Fold = n.Fold,
            Behind = n.Behind,
            Negative = n.Negative,
        };
        // Only children are copied recursively; a leaf keeps the Subs value its constructor gives
        // it.
        if (n.Subs.Length != 0)
        {
            EcmaRegexNode[] subs = new EcmaRegexNode[n.Subs.Length];
            for (int i = 0; i < subs.Length; ++i)
            {
                subs[i] = Compiler.Clone(n.Subs[i]);
            }
            clone.Subs = subs;
        }
        return clone;
    }


    // Is there anything beneath `n` with a side effect outside its
    // own state? Captures (`Group`) need per-iteration save/restore,
    // `Backref` reads a capture, and `Look` runs a sub-match.
    private static bool HasCapture(EcmaRegexNode n)
    {
        // Lookarounds count too, which keeps bodies containing them out of the short-repeat
        // unrolling in Simplify.
        if ((n.Kind == EcmaRegexNodeKind.Group && n.Group > 0) ||
            n.Kind == EcmaRegexNodeKind.Backref ||
            n.Kind == EcmaRegexNodeKind.Look)
        {
            return true;
        }
        foreach (EcmaRegexNode child in n.Subs)
        {
            if (Compiler.HasCapture(child))
            {
                return true;
            }
        }
        return false;
    }

    // Nodes in the tree, as the unrolling's size budget sees them; a
    // class node `c` is 1 regardless of its rune count.
    private static int Size(EcmaRegexNode n)
    {
        // For example `ab|c` as Alt over Cat(a, b) and c counts 5 nodes; Simplify unrolls only
        // bodies of at most 32.
        int size = 1;
        foreach (EcmaRegexNode child in n.Subs)
        {
            size += Compiler.Size(child);
        }
        return size;
    }

    /// <summary>
    /// The minimum number of units still to consume before reaching
    /// <c>Match</c> from each instruction, stored on the <c>Loop</c>
    /// instructions. Returns the bound from position 0.
    /// </summary>
    public static int SetNeeds(Inst[] insts) => Compiler.Needs(insts, out int _);

    /// <summary>
    /// Fixed-point pass sweeping from the last pc to the first, lowering need[pc] to the least
    /// weight plus successor need until a sweep changes nothing; passes reports how many sweeps
    /// ran.
    /// </summary>
    public static int Needs(Inst[] insts, out int passes)
    {
        // Every entry starts at NoMatch, so instructions from which Match is unreachable, such as
        // those leading only to Fail, keep it.
        int[] need = new int[insts.Length];
        bool changed = true;
        for (int i = 0; i < need.Length; i++)
        {
            need[i] = (int)Compiler.NoMatch;
        }

        passes = 0;

        while (changed)
        {
            changed = false;
            passes++;

            // Sweeping backwards settles forward edges in one pass, since a successor with a
            // higher pc is already updated; back edges need further sweeps.
            for (int pc = insts.Length - 1; pc >= 0; --pc)
            {
                Inst inst = insts[pc];
                // Starts at NoMatch so Next keeps only smaller candidates, and a Fail instruction
                // leaves it unchanged.
                long best = Compiler.NoMatch;
                int next = pc + 1;

                switch (inst.Op)
                {
                    // `Match` and the lookaround terminals report a
                    // result immediately.
                    case Op.LookOk:
                    case Op.LookFail:
                    case Op.Match:
                        best = 0L;
                        break;

                    // Unit readers take one step, literals one step
                    // per unit.
                    case Op.Char:
                    case Op.Set:
                        best = Compiler.Next(need, next, 1L, best);
                        break;
                    // A literal weighs its Len, the number of code points it was built from.
                    case Op.Lit:
                        best = Compiler.Next(need, next, inst.Len, best);
                        break;
                    // A repeat contributes only its minimum count of units; a `*` repeat adds
                    // nothing.
                    case Op.Rep:
                    case Op.RepLazy:
                        best = Compiler.Next(need, next, inst.Min, best);
                        break;
                    // A backward jump to a Loop or Split follows that instruction's targets
                    // directly, which in this sweep have already been updated when they lie past
                    // the jump, instead of the earlier Loop or Split, which has not.
                    case Op.Jmp:
                        Inst target = insts[inst.X];
                        if (inst.X < pc && target.Op == Op.Loop)
                        {
                            best = Compiler.Next(need, target.X, 0L, best);
                        }
                        else if (inst.X < pc && target.Op == Op.Split)
                        {
                            // Both targets of the Split are taken, matching Split's own rule
                            // below.
                            best = Compiler.Next(need, target.X, 0L, best);
                            best = Compiler.Next(need, target.Y, 0L, best);
                        }
                        else
                        {
                            // Forward jumps, such as the exits of alternation arms, simply inherit
                            // their target's need.
                            best = Compiler.Next(need, inst.X, 0L, best);
                        }

                        break;

                    case Op.Fail:
                        break;
                    case Op.Split:
                        best = Compiler.Next(need, inst.X, 0L, best);
                        best = Compiler.Next(need, inst.Y, 0L, best);
                        break;
                    case Op.Loop:

                        // Either the body or the exit.
                        best = Compiler.Next(need, next, 0L, best);
                        best = Compiler.Next(need, inst.X, 0L, best);
                        break;
                    case Op.LoopInit:
                        // The loop's minimum count times the body's
                        // minimum length.
                        Inst loop = insts[pc + 1];
                        // The Loop at pc + 1 holds the minimum count and the body's minimum
                        // length; for Min 3 and Iter 2 the LoopInit needs 6 more than the Loop.
                        best = Compiler.Next(need, next, Compiler.TimesNeed(loop.Min, loop.Iter), best);
                        break;

                    // The lookaround body is skipped: X points past LookOk/LookFail, and the
                    // body's own consumption does not count toward the need.
                    case Op.Look:
                        // Execution continues after the lookaround.
                        best = Compiler.Next(need, inst.X, 0L, best);
                        break;

                    // Zero-width instructions such as SaveTmp, Capture, assertions, LoopIter and
                    // Clear pass their successor's need through unchanged.
                    default:
                        best = Compiler.Next(need, next, 0L, best);
                        break;
                }

                // Candidates are longs and may exceed NoMatch; clamping keeps the cast to int in
                // range.
                int bounded = (int)Math.Min(best, Compiler.NoMatch);
                if (bounded < need[pc])
                {
                    need[pc] = bounded;
                    changed = true;
                }
            }
        }

        // Only Loop instructions keep the computed value; the rest is discarded.
        for (int i = 0; i < insts.Length; i++)
        {
            if (insts[i].Op == Op.Loop)
            {
                insts[i].Need = need[i];
            }
        }

        // The minimum length of any match starting at the first instruction, or NoMatch when none
        // exists.
        return need[0];
    }

    /// <summary>
    /// The characters a path through each instruction could consume
    /// next (plus the end flag), unioned at branches like
    /// <see cref="Needs"/>. Conservative: the set may be larger than
    /// exact, or <see cref="Quick.All"/>, never smaller.
    /// </summary>
    public static Quick[] SetQuick(Inst[] insts) => Compiler.Quicks(insts, out int _);

    public static Quick[] Quicks(Inst[] insts, out int passes)
    {
        // Entries start as default, the empty set, and Fail keeps them empty.
        Quick[] quick = new Quick[insts.Length];

        passes = 0;
        bool changed = true;
        // Same backward sweep-to-fixed-point scheme as Needs, here with set unions in place of
        // minima.
        while (changed)
        {
            changed = false;
            passes++;
            for (int pc = insts.Length - 1; pc >= 0; --pc)
            {
                Inst i = insts[pc];
                Quick qk = default;
                switch (i.Op)
                {
                    // Terminals give All, since whatever follows them in the input is
                    // unconstrained.
                    case Op.LookOk:
                    case Op.LookFail:
                    case Op.Match:
                        qk = Quick.All;
                        break;
                    case Op.Char:
                        qk.AddRune(i.R);
                        break;
                    case Op.Set:
                        qk = default;
                        qk.AddSet(i.Set!);
                        break;
                    // Only the literal's first code point is added, since R holds lit[0] from
                    // Emit.
                    case Op.Lit:
                        qk.AddRune(i.R);
                        break;
                    // The repeated set or rune is always possible next; with Min 0 the repeat may
                    // be skipped, so the successor's set joins it.
                    case Op.Rep or Op.RepLazy:
                        if (i.Set is not null)
                        {
                            qk.AddSet(i.Set);
                        }
                        else
                        {
                            qk.AddRune(i.R);
                        }

                        if (i.Min == 0)
                        {
                            qk.Union(quick[pc + 1]);

                        }
                        break;
                    case Op.Jmp:

                        // Copies the target's set; for a backward jump to a Loop or Split the
                        // exits are added too, as in Needs.
                        Inst target = insts[i.X];
                        qk = quick[i.X];
                        if (i.X < pc && target.Op == Op.Loop)
                        {
                            qk.Union(quick[target.X]);
                        }
                        else if (i.X < pc && target.Op == Op.Split)
                        {
                            qk.Union(quick[target.X]);
                            qk.Union(quick[target.Y]);
                        }

                        break;
                    case Op.Split:
                        qk = quick[i.X];
                        qk.Union(quick[i.Y]);
                        break;
                    case Op.Loop:
                        qk = quick[pc + 1];
                        qk.Union(quick[i.X]);
                        break;
                    // An end-of-input assertion consumes nothing and passes on only its
                    // successor's end flag, so any character after it is excluded.
                    case Op.Eol:
                        qk.End = quick[pc + 1].End;
                        break;
                    // X is the continuation past the lookaround; pc + 1 is the body. Flag holds
                    // the negation, so for a positive lookaround the next character must satisfy
                    // both, while a negative one leaves the continuation's set alone.
                    case Op.Look:
                        qk = quick[i.X];

                        if (!i.Flag)
                        {
                            qk.Intersect(quick[pc + 1]);
                        }
                        break;

                    // Backward readers and backreferences give up with All, since what they read
                    // next is not known from the instruction alone.
                    case
                    Op.CharBack or
                    Op.SetBack or
                    Op.Backref or
                    Op.BackrefBack or
                    Op.BackrefFold or
                    Op.BackrefFoldBack or
                    Op.BackrefUnits or
                    Op.BackrefUnitsBack:
                        qk = Quick.All;
                        break;

                    case Op.Fail:
                        break;

                    // Zero-width and bookkeeping instructions take their successor's set.
                    default:
                        qk = quick[pc + 1];
                        break;
                }

                // Quick's own equality decides whether another sweep is needed.
                if (!qk.Equals(quick[pc]))
                {
                    quick[pc] = qk;
                    changed = true;
                }
            }

        }

        return quick;
    }

    /// <summary>
    /// Possessive promotion: a greedy <c>Rep</c> whose successor's
    /// quick set cannot intersect the repeated set matches exactly
    /// what it would have matched letting the successor hit a dead
    /// end, so no backtracking into it can find anything — the branch
    /// point may be retired. Successors marked <see cref="Quick.Mid"/>
    /// promote nothing.
    /// </summary>
    public static void SetAtomic(Inst[] insts, Quick[] quick)
    {
        // Stops before the last instruction, which is always Match, so quick[pc + 1] always
        // exists.
        for (int pc = 0; pc + 1 < insts.Length; pc++)
        {
            Inst i = insts[pc];
            // Only greedy Rep instructions are promoted; RepLazy is never changed.
            if (i.Op == Op.Rep)
            {
                Quick next = quick[pc + 1];
                if (!next.Mid)
                {
                    bool disjoint;
                    // Compares the two sets by their two 64-bit ASCII masks (codes 0 to 63 and 64
                    // to 127) plus a single flag for everything non-ASCII.
                    if (i.Set is not null)
                    {
                        disjoint =
                                (next.Ascii0 & i.Set.Ascii0) == 0 &&
                                (next.Ascii1 & i.Set.Ascii1) == 0 &&
                                (!next.Other || !i.Set.HasNonAscii);
                    }
                    else if (i.R < 0x80)
                    {
                        // For example 'a' is 97, so bit 33 of Ascii1 decides.
                        disjoint = i.R < 64
                            ? ((next.Ascii0 >> i.R) & 1) == 0
                            : ((next.Ascii1 >> (i.R - 64)) & 1) == 0;
                    }
                    else
                    {
                        // Any non-ASCII rune is checked only against the non-ASCII flag, so it is
                        // disjoint only when the successor can start with no non-ASCII character
                        // at all.
                        disjoint = !next.Other;
                    }

                    if (disjoint)
                    {
                        insts[pc].Atomic = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The literal every match must contain, found after a run of
    /// fixed-width terms at the root (all alternatives must agree).
    /// The offset is the fixed count of characters ahead of it, or -1
    /// when that count is not fixed; a bounded variable-count
    /// repetition ahead of it sets the maximum.
    /// </summary>
    public static string RequiredLiteral(EcmaRegexNode root, bool unicode, out int offset, out int offsetUtf8, out int count, out int countMax)
    {
        // Passing null for parts makes the shared worker collect no windows.
        return RequiredLiteralParts(root, unicode, out offset, out offsetUtf8, out count, out countMax, null);
    }

    // A leading term of an alternative that is a plain character or a
    // small set of single non-surrogate characters.
    private static bool IsLeadingForm(EcmaRegexNode term)
    {
        // Excludes lone surrogates and anything IsLiteralRune rejects.
        if (term.Kind == EcmaRegexNodeKind.Char)
        {
            return term.CodePoint is < 0xD800 or > 0xDFFF &&
                Compiler.IsLiteralRune(term.CodePoint);
        }

        // Accepts only a set of 2 to 4 ranges (4 to 8 ints), each a single code point that is not
        // a surrogate; `[aA]` is [65, 65, 97, 97] and qualifies, a single range does not.
        if (term.Kind != EcmaRegexNodeKind.Set || term.Set!.Length is < 4 or > 8)
        {
            return false;
        }

        for (int i = 0; i < term.Set.Length; i += 2)
        {
            if (term.Set[i] != term.Set[i + 1] ||
                (term.Set[i] is >= 0xD800 and <= 0xDFFF))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns, for each way the pattern reaches its required text, the terms before it, the terms
    /// from it to the end, and the length of the leading run or literal; null when any arm cannot
    /// be described.
    /// </summary>
    internal static List<(EcmaRegexNode[], EcmaRegexNode[], int)>? WindowParts(
        EcmaRegexNode root, bool unicode, bool alternation)
    {
        List<(EcmaRegexNode[], EcmaRegexNode[], int)> parts = [];
        // The literal case reuses RequiredLiteralParts, which adds one tuple for each alternative
        // that produced the shared literal.
        if (!alternation)
        {
            return Compiler.RequiredLiteralParts(
                root, unicode, out _, out _, out _, out _, parts).Length > 0
                ? parts
                : null;
        }

        // All groups are unwrapped here, capturing ones included, and so are the groups around the
        // first term of a concatenation.
        EcmaRegexNode n = root;
        while (n.Kind == EcmaRegexNodeKind.Group)
        {
            n = n.Subs[0];
        }

        // Terms after the leading alternation are appended to every arm's text, so each part
        // describes the whole remaining match.
        EcmaRegexNode[] rest = [];
        if (n.Kind == EcmaRegexNodeKind.Cat && n.Subs.Length >= 2)
        {
            rest = n.Subs.AsSpan(1).ToArray();
            n = n.Subs[0];
            while (n.Kind == EcmaRegexNodeKind.Group)
            {
                n = n.Subs[0];
            }
        }

        if (n.Kind != EcmaRegexNodeKind.Alt)
        {
            return null;
        }

        // An arm whose terms are a bare node (not a Cat) is treated as a one-term list.
        foreach (EcmaRegexNode arm in n.Subs)
        {
            EcmaRegexNode[] terms = arm.Kind == EcmaRegexNodeKind.Cat
                ? arm.Subs
                : [arm];
            int lead = 0;
            while (lead < terms.Length && Compiler.IsLeadingForm(terms[lead]))
            {
                lead++;
            }

            // An arm starting with leading forms needs no prefix: its whole term list plus the
            // shared tail forms the text, and lead counts the forms.
            if (lead > 0)
            {
                parts.Add(
                    (
                        [],
                        [
                            ..terms,
                            ..rest,
                        ],
                        lead));
                continue;
            }

            int before = parts.Count;
            // Otherwise the arm must yield a required literal with a fixed count and add exactly
            // one part; an arm that is itself an alternation adds several and rejects the whole
            // result.
            if (Compiler.RequiredLiteralParts(
                arm, unicode, out _, out _, out int count, out _, parts).Length == 0 ||
                count < 0 || parts.Count != before + 1)
            {
                return null;
            }

            (EcmaRegexNode[] prefixTail, EcmaRegexNode[] text, int run) = parts[before];
            // The tail is appended to the part just added, replacing it in the list.
            parts[before] = (prefixTail, [.. text, .. rest], run);
        }

        return parts;
    }

    /// <summary>
    /// Shared worker for RequiredLiteral and WindowParts. Outputs stay -1 unless a literal is
    /// found, and offsets stay -1 whenever an optional span lies before the literal.
    /// </summary>
    private static string RequiredLiteralParts(
        EcmaRegexNode root, bool unicode,
        out int offset, out int offsetUtf8,
        out int count, out int countMax,
        List<(EcmaRegexNode[], EcmaRegexNode[], int)>? parts)
    {
        offset = -1;
        offsetUtf8 = -1;
        count = -1;
        countMax = -1;
        // All groups are unwrapped, so a literal inside a capturing group at the root is still
        // found.
        EcmaRegexNode n = root;
        while (n.Kind == EcmaRegexNodeKind.Group)
        {
            n = n.Subs[0];
        }

        // Every arm must produce the same literal with identical offsets, count and maximum; one
        // mismatch or one arm without a literal empties the result.
        if (n.Kind == EcmaRegexNodeKind.Alt)
        {
            string shared = string.Empty;
            foreach (EcmaRegexNode b in n.Subs)
            {
                string part =
                    Compiler.RequiredLiteralParts(b, unicode, out int o, out int u, out int c, out int maxc, parts);
                if (part.Length == 0 ||
                    (shared.Length != 0 &&
                     (part != shared || o != offset || u != offsetUtf8 || c != count || maxc != countMax)))
                {
                    offset = -1;
                    offsetUtf8 = -1;
                    count = -1;
                    countMax = -1;
                    return string.Empty;
                }

                // The first arm sets the reference values, since shared is empty until then.
                shared = part;
                offset = o;
                offsetUtf8 = u;
                count = c;
                countMax = maxc;
            }

            return shared;
        }

        // Only concatenations are scanned; a lone Char or any other root kind gives nothing.
        if (n.Kind != EcmaRegexNodeKind.Cat)
        {
            return string.Empty;
        }

        // consumed counts characters fixed before the literal, optional counts characters a
        // bounded repeat may add, and the two flags record whether every earlier term has a fixed
        // width in UTF-8 and in UTF-16.
        int consumed = 0;
        int optional = 0;
        bool utf8Fixed = true;
        bool utf16Fixed = true;
        for (int i = 0; i < n.Subs.Length; ++i)
        {
            EcmaRegexNode term = n.Subs[i];
            if (term.Kind == EcmaRegexNodeKind.Char && Compiler.IsLiteralRune(term.CodePoint))
            {
                int end = i;
                StringBuilder literal = new();
                while (end < n.Subs.Length && n.Subs[end].Kind == EcmaRegexNodeKind.Char && Compiler.IsLiteralRune(n.Subs[end].CodePoint))
                {
                    Compiler.AppendRune(literal, n.Subs[end].CodePoint);
                    end++;
                }

                // A single leading character with nothing before it is not used here; it falls
                // through to FixedCharacterCount and is counted like any fixed term.
                if (end - i >= 2 || consumed > 0 || optional > 0)
                {
                    // The tuple splits the terms at the literal's start and records the run
                    // length.
                    parts?.Add((n.Subs[..i], n.Subs[i..], end - i));
                    count = consumed;
                    // With an optional span the count is the minimum and countMax the maximum; for
                    // `\d{1,3}-ab` the run "-ab" gives count 1 and countMax 3, and both offsets
                    // stay -1.
                    if (optional > 0)
                    {
                        countMax = consumed + optional;
                        return literal.ToString();
                    }

                    // For `a\d\dbc` (as `a\d{2}bc` becomes after unrolling) the run "bc" follows
                    // three fixed ASCII terms, giving offset 3, offsetUtf8 3 and count 3.
                    offset = utf16Fixed ? consumed : -1;
                    offsetUtf8 = utf8Fixed ? consumed : -1;
                    return literal.ToString();
                }
            }

            // A bounded variable-count repetition of a single
            // character ahead of the literal shifts its position
            // without breaking it: the minimum adds to the count and
            // the rest to the optional span.
            if (term.Kind == EcmaRegexNodeKind.Repeat &&
                term.Min != term.Max &&
                term.Max != EcmaRegexNode.Unbounded &&
                !term.Lazy &&
                term.Max - term.Min + optional <= Compiler.MaxMemoLoops * 32 &&
                Compiler.FixedCharacterCount(term.Subs[0], unicode, out _, out _) == 1)
            {
                // The sum of all optional spans stays at most 64.
                consumed += term.Min;
                optional += term.Max - term.Min;
                continue;
            }

            // Any term without a fixed count, such as an unbounded or lazy repeat or a capturing
            // group, ends the search with no literal.
            int termCount = Compiler.FixedCharacterCount(term, unicode, out bool ascii, out bool fixedUnits);
            if (termCount < 0)
            {
                return string.Empty;
            }

            // UTF-8 offsets hold only when every earlier term is ASCII, since those take one byte
            // each; UTF-16 offsets need terms of one code unit.
            utf8Fixed &= ascii;
            utf16Fixed &= fixedUnits;
            consumed += termCount;
        }

        // Reached when the concatenation has no qualifying literal run.
        return string.Empty;
    }

    /// <summary>
    /// The literal alternation at the root (through non-capturing
    /// groups), or empty when there is none.
    /// </summary>
    public static string[] LiteralAlternatives(EcmaRegexNode root)
    {
        // Only non-capturing groups are unwrapped, unlike RequiredLiteral, which also looks
        // through capturing groups.
        EcmaRegexNode n = root;
        while (n.Kind == EcmaRegexNodeKind.Group && n.Group == 0)
        {
            n = n.Subs[0];
        }

        return n.Kind != EcmaRegexNodeKind.Alt ? [] : Compiler.LiteralAlternativesOf(n);
    }

    /// <summary>
    /// The literal arms of an alternation node, or empty when an arm
    /// is not a plain literal.
    /// </summary>
    public static string[] LiteralAlternativesOf(EcmaRegexNode n)
    {
        // Each arm must be a single literal-rune Char or a Cat of nothing but them; an empty arm
        // rejects the whole alternation.
        string[] alts = new string[n.Subs.Length];
        for (int i = 0; i < n.Subs.Length; i++)
        {
            EcmaRegexNode b = n.Subs[i];
            StringBuilder sb = new();
            if (b.Kind == EcmaRegexNodeKind.Char && Compiler.IsLiteralRune(b.CodePoint))
            {
                Compiler.AppendRune(sb, b.CodePoint);
            }
            else if (b.Kind == EcmaRegexNodeKind.Cat)
            {
                foreach (EcmaRegexNode c in b.Subs)
                {
                    if (c.Kind != EcmaRegexNodeKind.Char || !Compiler.IsLiteralRune(c.CodePoint))
                    {
                        return [];
                    }

                    Compiler.AppendRune(sb, c.CodePoint);
                }
            }
            else
            {
                return [];
            }

            // Catches an empty Cat arm, which would otherwise give an empty alternative.
            if (sb.Length == 0)
            {
                return [];
            }

            alts[i] = sb.ToString();
        }

        return alts;
    }

    /// <summary>
    /// The required alternation at the start of the root (through
    /// group wrappers), or null when there is none, it has more than
    /// sixteen arms, or any arm is unrecognisable. Each arm is a run
    /// of single characters or small character sets, or else has a
    /// required literal of its own.
    /// </summary>
    public static AlternationSearch? RequiredAlternation(
        EcmaRegexNode root,
        bool unicode,
        out int lo,
        out int hi)
    {
        // Surrogates are excluded so each form is one code unit as well as one code point.
        static bool IsSurrogate(int p) => p is >= 0xD800 and <= 0xDFFF;

        lo = 0;
        hi = 0;
        // All groups are unwrapped; when the root is a concatenation of two or more terms, only
        // its first term is inspected, and the terms after it are ignored here.
        EcmaRegexNode n = root;
        while (n.Kind == EcmaRegexNodeKind.Group)
        {
            n = n.Subs[0];
        }

        if (n.Kind == EcmaRegexNodeKind.Cat && n.Subs.Length >= 2)
        {
            n = n.Subs[0];
            while (n.Kind == EcmaRegexNodeKind.Group)
            {
                n = n.Subs[0];
            }
        }

        // More than sixteen arms gives no hint.
        if (n.Kind != EcmaRegexNodeKind.Alt || n.Subs.Length > 16)
        {
            return null;
        }

        int[][][] branches = new int[n.Subs.Length][][];
        lo = int.MaxValue;
        hi = 0;
        for (int index = 0; index < n.Subs.Length; index++)
        {
            EcmaRegexNode branch = n.Subs[index];
            EcmaRegexNode[] terms = branch.Kind == EcmaRegexNodeKind.Cat
                ? branch.Subs
                : [branch];
            // Each arm's leading run becomes one form per position: a one-element array for a
            // character, the listed code points for a small set. The run stops at the first other
            // term.
            List<int[]> units = [];
            foreach (EcmaRegexNode t in terms)
            {
                // Characters are checked with IsLiteralRune, while set members are only checked
                // for being single, non-surrogate points.
                if (t.Kind == EcmaRegexNodeKind.Char && !IsSurrogate(t.CodePoint) && Compiler.IsLiteralRune(t.CodePoint))
                {
                    units.Add(
                        new[]
                        {
                            t.CodePoint
                        });
                    continue;
                }

                if (t.Kind != EcmaRegexNodeKind.Set || t.Set!.Length is < 4 or > 8)
                {
                    break;
                }

                int[] set = new int[t.Set.Length / 2];
                bool pure = true;
                for (int i = 0; i < t.Set.Length; i += 2)
                {
                    pure &= t.Set[i] == t.Set[i + 1] && !IsSurrogate(t.Set[i]);
                    set[i / 2] = t.Set[i];
                }

                if (!pure)
                {
                    break;
                }

                units.Add(set);
            }

            // An arm with a leading run can match at its start, so lo drops to 0 while hi is left
            // unchanged.
            if (units.Count > 0)
            {
                branches[index] = [.. units];
                lo = Math.Min(lo, 0);
                continue;
            }

            // Otherwise the arm's required literal is expanded into one-rune forms, and its count
            // and maximum widen the window; an arm with neither form rejects the whole
            // alternation.
            string literal = Compiler.RequiredLiteral(
                branch, unicode, out _, out _, out int count, out int countMax);
            if (literal.Length == 0 || count < 0)
            {
                return null;
            }

            // Sized by UTF-16 length, which is at least the rune count, then trimmed to the j
            // runes actually written.
            int[][] expanded = new int[literal.Length][];
            int j = 0;
            for (int i = 0; i < literal.Length;)
            {
                int rune = char.IsSurrogatePair(literal, i)
                    ? char.ConvertToUtf32(literal, i)
                    : literal[i];
                expanded[j++] = [rune];
                i += rune > 0xFFFF
                    ? 2
                    : 1;
            }

            branches[index] = expanded.AsSpan(0, j).ToArray();
            // For arms `ab` and `\d{1,3}xy`, the first arm sets lo to 0 and the second gives count
            // 1 and countMax 3, so lo is 0 and hi is 3.
            lo = Math.Min(lo, count);
            hi = Math.Max(
                hi, countMax >= 0
                    ? countMax
                    : count);
        }

        // A window wider than 64 gives no hint.
        return hi <= 64
            ? AlternationSearch.CreateForms(branches)
            : null;
    }

    /// <summary>
    /// The alternation at the root (through non-capturing groups)
    /// whose arms are runs of single characters and small character
    /// sets, or empty when there is none.
    /// </summary>
    public static int[][][] CaseAlternatives(EcmaRegexNode root)
    {
        // Only non-capturing groups are unwrapped.
        EcmaRegexNode n = root;
        while (n.Kind == EcmaRegexNodeKind.Group && n.Group == 0)
        {
            n = n.Subs[0];
        }

        return n.Kind != EcmaRegexNodeKind.Alt ? [] : Compiler.CaseAlternativesOf(n);
    }

    /// <summary>
    /// The per-position character forms of each arm of an
    /// alternation, or empty when an arm holds anything but single
    /// characters and small single-character sets, or no arm holds a
    /// set at all.
    /// </summary>
    public static int[][][] CaseAlternativesOf(EcmaRegexNode n)
    {
        static bool IsSurrogate(int p) => p is >= 0xD800 and <= 0xDFFF;

        // For `[aA]b|c` this yields [[[65, 97], [98]], [[99]]].
        int[][][] alts = new int[n.Subs.Length][][];
        bool anySet = false;
        for (int index = 0; index < n.Subs.Length; index++)
        {
            EcmaRegexNode arm = n.Subs[index];
            EcmaRegexNode[] terms = arm.Kind == EcmaRegexNodeKind.Cat
                ? arm.Subs
                : [arm];
            int[][] forms = new int[terms.Length][];
            for (int j = 0; j < terms.Length; j++)
            {
                EcmaRegexNode t = terms[j];
                // Characters are accepted without the IsLiteralRune check that
                // LiteralAlternativesOf applies.
                if (t.Kind == EcmaRegexNodeKind.Char && !IsSurrogate(t.CodePoint))
                {
                    forms[j] = [t.CodePoint];
                }
                else if (t.Kind == EcmaRegexNodeKind.Set && t.Set!.Length is >= 4 and <= 8)
                {
                    int[] units = new int[t.Set.Length / 2];
                    for (int i = 0; i < t.Set.Length; i += 2)
                    {
                        // A set containing a range, or a surrogate, rejects the whole alternation,
                        // not just that arm.
                        if (t.Set[i] != t.Set[i + 1] || IsSurrogate(t.Set[i]))
                        {
                            return [];
                        }

                        units[i / 2] = t.Set[i];
                    }

                    forms[j] = units;
                    anySet = true;
                }
                else
                {
                    return [];
                }
            }

            // An arm with no terms rejects the alternation.
            if (forms.Length == 0)
            {
                return [];
            }

            alts[index] = forms;
        }

        // Without any set, the arms are plain literals and belong to LiteralAlternatives.
        return anySet ? alts : [];
    }

    /// <summary>
    /// A literal (or literal alternation) directly after a greedy
    /// single-character repetition at the root, skipping leading
    /// zero-width assertions. For unbounded repetitions every
    /// following unbounded single-character run is collected too,
    /// provided their classes are pairwise disjoint.
    /// </summary>
    public static string LiteralAfterLoop(
        EcmaRegexNode root,
        Compiler compiler,
        out CharSet set,
        out int min,
        out int max,
        out AlternationSearch? alternation,
        out CharSet[] sets,
        out int[] mins)
    {
        // Every output is reset first, so each early return reports no hint.
        set = null!;
        min = 0;
        max = -1;
        alternation = null;
        sets = [];
        mins = [];
        EcmaRegexNode n = root;

        while (n.Kind == EcmaRegexNodeKind.Group)
        {
            n = n.Subs[0];
        }

        // All groups are unwrapped, and the root must be a concatenation of at least two terms.
        if (n.Kind != EcmaRegexNodeKind.Cat || n.Subs.Length < 2)
        {
            return string.Empty;
        }

        // Zero-width assertions ahead of the loop are skipped.
        int body = 0;
        while (body < n.Subs.Length - 1 &&
               n.Subs[body].Kind is EcmaRegexNodeKind.LineStart or
                   EcmaRegexNodeKind.LineEnd or
                   EcmaRegexNodeKind.WordBoundary or
                   EcmaRegexNodeKind.NotWordBoundary)
        {
            body++;
        }

        // Some term must still follow the loop.
        if (body >= n.Subs.Length - 1)
        {
            return string.Empty;
        }

        EcmaRegexNode loop = n.Subs[body];
        while (loop.Kind == EcmaRegexNodeKind.Group)
        {
            loop = loop.Subs[0];
        }

        // Groups around the loop are unwrapped, so `(\d+)x` qualifies like `\d+x`.
        if (loop.Kind != EcmaRegexNodeKind.Repeat || loop.Lazy)
        {
            return string.Empty;
        }

        bool unbounded = loop.Max == EcmaRegexNode.Unbounded;

        // Several unbounded single-character runs ahead of the
        // literal (`\w+@\w+\.com`): each run's class must be disjoint
        // from every earlier one.
        if (unbounded)
        {
            // Collects consecutive unbounded greedy runs with Min 0 or 1; for `[a-z]+\d*x` the
            // runs are [a-z] and [0-9] with minimums 1 and 0, and the literal is "x".
            List<CharSet> runs = [];
            List<int> runMins = [];
            int at = body;
            while (at < n.Subs.Length)
            {
                EcmaRegexNode runLoop = n.Subs[at];
                while (runLoop.Kind == EcmaRegexNodeKind.Group)
                {
                    runLoop = runLoop.Subs[0];
                }

                // A bounded, lazy, or Min > 1 repeat ends the run list.
                if (runLoop.Kind != EcmaRegexNodeKind.Repeat || runLoop.Lazy || runLoop.Max != EcmaRegexNode.Unbounded || runLoop.Min > 1)
                {
                    break;
                }

                EcmaRegexNode runElement = runLoop.Subs[0];
                CharSet runSet;
                // Only non-empty classes or single characters qualify; any other element ends the
                // list.
                if (runElement.Kind == EcmaRegexNodeKind.Set && runElement.Set!.Length != 0)
                {
                    runSet = compiler.Class(runElement);
                }
                else
                {
                    if (runElement.Kind != EcmaRegexNodeKind.Char)
                    {
                        break;
                    }

                    runSet = new(new[] { runElement.CodePoint, runElement.CodePoint });
                }

                // Overlapping runs abandon the search entirely, not just the list.
                foreach (CharSet earlier in runs)
                {
                    if (earlier.Intersects(runSet))
                    {
                        return string.Empty;
                    }
                }

                runs.Add(runSet);
                runMins.Add(runLoop.Min);
                at++;
            }

            // The runs must be followed by at least one more term, which must begin with a
            // literal.
            if (runs.Count == 0 || at >= n.Subs.Length)
            {
                return string.Empty;
            }

            StringBuilder literal = new();
            int litAt = at;
            while (litAt < n.Subs.Length &&
                   n.Subs[litAt].Kind == EcmaRegexNodeKind.Char &&
                   Compiler.IsLiteralRune(n.Subs[litAt].CodePoint))
            {
                Compiler.AppendRune(literal, n.Subs[litAt].CodePoint);
                litAt++;
            }

            if (literal.Length == 0)
            {
                return string.Empty;
            }

            // The first run also fills the single-class outputs, and max stays -1 on this path.
            set = runs[0];
            min = runMins[0];
            sets = [.. runs];
            mins = [.. runMins];
            return literal.ToString();
        }

        // Largest fixed bound accepted for a bounded repetition.
        const int MaxBound = Compiler.MaxMemoLoops * 32;
        // A bounded repetition is accepted only with Max at most 64 and Max >= Min.
        if (unbounded ? loop.Min > 1 : loop.Max > MaxBound || loop.Max < loop.Min)
        {
            return string.Empty;
        }

        // The loop element must be an ASCII-only nonempty class, an ASCII character, or another
        // nonempty class; a non-ASCII character gives no hint.
        EcmaRegexNode element = loop.Subs[0];
        CharSet loopSet;
        if (element.Kind == EcmaRegexNodeKind.Set &&
            element.Set!.Length != 0 &&
            element.Set[element.Set.Length - 1] < 0x80)
        {
            loopSet = compiler.Class(element);
        }
        else if (element.Kind == EcmaRegexNodeKind.Char && element.CodePoint < 0x80)
        {
            loopSet = new(new[] { element.CodePoint, element.CodePoint });
        }
        else if (!unbounded && element.Kind == EcmaRegexNodeKind.Set && element.Set!.Length != 0)
        {
            loopSet = compiler.Class(element);
        }
        else
        {
            return string.Empty;
        }

        if (!unbounded)
        {
            // An alternation after the loop becomes an alternation
            // search in place of a literal.
            EcmaRegexNode alt = n.Subs[body + 1];
            // Only the term directly after the loop is checked for an alternation, after
            // unwrapping its groups.
            while (alt.Kind == EcmaRegexNodeKind.Group)
            {
                alt = alt.Subs[0];
            }

            if (alt.Kind == EcmaRegexNodeKind.Alt)
            {
                // Plain literal arms are preferred; case forms are tried next, and either needs at
                // least two arms.
                string[] alternatives = Compiler.LiteralAlternativesOf(alt);
                alternation = alternatives.Length >= 2
                    ? AlternationSearch.Create(alternatives)
                    : Compiler.CaseAlternativesOf(alt) is { Length: >= 2 } forms
                        ? AlternationSearch.CreateForms(forms)
                        : null;
                if (alternation is null)
                {
                    return string.Empty;
                }

                set = loopSet;
                min = loop.Min;
                max = loop.Max;
                // The alternation replaces the literal, so the string result is empty while set,
                // min and max are filled; Compile reads the alternation separately.
                return string.Empty;
            }
        }

        // Collects the literal-rune characters that directly follow the loop.
        StringBuilder sb = new();
        for (int end = body + 1; end < n.Subs.Length &&
             n.Subs[end].Kind == EcmaRegexNodeKind.Char &&
             Compiler.IsLiteralRune(n.Subs[end].CodePoint); end++)
        {
            Compiler.AppendRune(sb, n.Subs[end].CodePoint);
        }

        if (sb.Length == 0)
        {
            return string.Empty;
        }

        // For `[0-9]{2,4}px` the result is "px" with class [0-9], min 2 and max 4.
        set = loopSet;
        min = loop.Min;
        max = unbounded ? -1 : loop.Max;
        return sb.ToString();
    }

    /// <summary>
    /// The per-position character forms of the root's leading run of
    /// single characters and small single-character sets, when the
    /// run has at least two positions and holds at least one set;
    /// otherwise empty.
    /// </summary>
    public static int[][] CaseForms(EcmaRegexNode root)
    {
        static bool IsSurrogate(int codePoint)
        {
            return codePoint is >= 0xD800 and <= 0xDFFF;
        }
        // Only non-capturing groups are unwrapped; a non-Cat root is treated as a one-term run.
        EcmaRegexNode n = root;
        while (n.Kind == EcmaRegexNodeKind.Group && n.Group == 0)
        {
            n = n.Subs[0];
        }

        EcmaRegexNode[] terms = n.Kind == EcmaRegexNodeKind.Cat
            ? n.Subs
            : [n];
        List<int[]> forms = [];
        bool anySet = false;
        // For `[hH]ello` the forms are [[72, 104], [101], [108], [108], [111]].
        foreach (EcmaRegexNode t in terms)
        {
            if (t.Kind == EcmaRegexNodeKind.Char && !IsSurrogate(t.CodePoint))
            {
                forms.Add(new[] { t.CodePoint });
            }
            else if (
                t.Kind == EcmaRegexNodeKind.Set && t.Set!.Length is >= 4 and <= 8 &&
                t.Set!.Length > 0)
            {
                // Accepts sets of 2 to 4 single points; the first set holding a range or surrogate
                // ends the run without discarding forms gathered before it.
                int[] units = new int[t.Set.Length / 2];
                bool single = true;
                for (int i = 0; i < t.Set.Length; i += 2)
                {
                    single &= t.Set[i] == t.Set[i + 1] && !IsSurrogate(t.Set[i]);
                    units[i / 2] = t.Set[i];
                }

                if (!single)
                {
                    break;
                }

                forms.Add(units);
                anySet = true;
            }
            else
            {
                break;
            }
        }

        // A single position, or a run of characters only, gives nothing.
        return forms.Count >= 2 && anySet ? forms.ToArray() : [];
    }

    /// <summary>
    /// Counts the characters a term always matches, or returns -1 when the count varies or the term
    /// kind is not handled; ascii reports one UTF-8 byte per character and fixedUnits one UTF-16
    /// unit per character.
    /// </summary>
    private static int FixedCharacterCount(EcmaRegexNode term, bool unicode, out bool ascii, out bool fixedUnits)
    {
        ascii = false;
        fixedUnits = false;
        switch (term.Kind)
        {
            case EcmaRegexNodeKind.Bol:
            case EcmaRegexNodeKind.Eol:
            case EcmaRegexNodeKind.LineStart:

            // Zero-width assertions consume nothing.
            case EcmaRegexNodeKind.LineEnd:
            case EcmaRegexNodeKind.WordBoundary:
            case EcmaRegexNodeKind.NotWordBoundary:
                ascii = true;
                fixedUnits = true;
                return 0;
            // ascii is true only below 0x80.
            case EcmaRegexNodeKind.Char:
                ascii = term.CodePoint < 0x80;

                // A code point beyond the BMP takes two UTF-16 units.
                fixedUnits = term.CodePoint <= 0xFFFF;
                return 1;
            // An empty class can never match, so it has no count.
            case EcmaRegexNodeKind.Set:
                if (term.Set!.Length == 0)
                {
                    return -1;
                }

                // The last range end stands for the class's highest member.
                int high = term.Set[^1];
                ascii = high < 0x80;

                // In unicode mode a class reaching beyond the BMP may
                // match two UTF-16 units.
                fixedUnits = !unicode || high <= 0xFFFF;
                return 1;
            // Only exact repeats of at most 64 count, and the element's flags pass through;
            // `\d{3}` gives 3.
            case EcmaRegexNodeKind.Repeat:
                if (term.Min != term.Max || term.Min > Compiler.MaxMemoLoops * 32)
                {
                    return -1;
                }

                int inner = Compiler.FixedCharacterCount(term.Subs[0], unicode, out ascii, out fixedUnits);
                return inner >= 0 ? inner * term.Min : -1;
            // Capturing groups are rejected; non-capturing ones pass through to their body.
            case EcmaRegexNodeKind.Group:
                return term.Group != 0
                    ? -1
                    : Compiler.FixedCharacterCount(term.Subs[0], unicode, out ascii, out fixedUnits);
            // Concatenations, alternations, backreferences, lookarounds and Empty all return -1.
            default:
                return -1;
        }
    }

    /// <summary>
    /// Kinds of the line and word assertions at the start of the root concatenation, in order;
    /// empty when the root is not a concatenation.
    /// </summary>
    private static List<EcmaRegexNodeKind> LeadingAssertions(EcmaRegexNode root)
    {
        List<EcmaRegexNodeKind> kinds = [];
        EcmaRegexNode n = root;
        while (n.Kind == EcmaRegexNodeKind.Group)
        {
            n = n.Subs[0];
        }

        if (n.Kind != EcmaRegexNodeKind.Cat)
        {
            return kinds;
        }

        // Bol is not included; the scan stops at the first other term.
        foreach (EcmaRegexNode c in n.Subs)
        {
            if (c.Kind is not (EcmaRegexNodeKind.LineStart or EcmaRegexNodeKind.LineEnd or
                EcmaRegexNodeKind.WordBoundary or EcmaRegexNodeKind.NotWordBoundary))
            {
                break;
            }

            kinds.Add(c.Kind);
        }

        return kinds;
    }

    /// <summary>
    /// Only ASCII members are examined; callers check HasNonAscii separately.
    /// </summary>
    private static bool IsWordSubset(CharSet set)
    {
        for (int unit = 0; unit < 0x80; unit++)
        {
            if (set.HasAscii(unit) && !Utf8Encoding.IsWordUnit(unit))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A valid scalar value other than the replacement character.
    /// </summary>
    public static bool IsLiteralRune(int r)
    {
        // Both bounds, the surrogate range and Utf8Encoding.RuneError are excluded.
        return r is >= 0 and <= EcmaRegexUnicode.Max &&
            r is < 0xD800 or > 0xDFFF &&
            r != Utf8Encoding.RuneError;
    }

    /// <summary>
    /// Adds in long, so need values near NoMatch cannot overflow; ties keep the current best.
    /// </summary>
    private static long Next(int[] need, int to, long weight, long best)
    {
        long candidate = need[to] + weight;
        return candidate >= best ? best : candidate;
    }

    /// <summary>
    /// Saturating product: zero when either factor is zero, NoMatch when need is already NoMatch or
    /// count * need would reach it.
    /// </summary>
    private static long TimesNeed(long count, long need)
    {
        if (count == 0L || need == 0L)
        {
            return 0L;
        }

        // For need 2, any count of 536870912 or more saturates.
        if (need >= Compiler.NoMatch || count >= Compiler.NoMatch / need)
        {
            return Compiler.NoMatch;
        }

        return count * need;
    }

    /// <summary>
    /// Whether any path through the node reads input.
    /// </summary>
    private static bool Consumes(EcmaRegexNode n)
    {
        switch (n.Kind)
        {
            case EcmaRegexNodeKind.Char:
            case EcmaRegexNodeKind.Set:
            // A backreference counts as consuming even though its capture may be empty.
            case EcmaRegexNodeKind.Backref:
                return true;
            case EcmaRegexNodeKind.Cat:
            case EcmaRegexNodeKind.Alt:
            case EcmaRegexNodeKind.Group:
                foreach (EcmaRegexNode child in n.Subs)
                {
                    if (Compiler.Consumes(child))
                    {
                        return true;
                    }
                }

                return false;
            // A repeat with Max 0 consumes nothing, whatever its body.
            case EcmaRegexNodeKind.Repeat:
                return n.Max != 0 && Compiler.Consumes(n.Subs[0]);
            // Assertions, lookarounds and Empty never consume.
            default:
                return false;
        }
    }

    /// <summary>
    /// Appends every group named by every backreference, with duplicates, in tree order.
    /// </summary>
    private static void CollectBackrefs(EcmaRegexNode n, List<int> output)
    {
        if (n.Kind == EcmaRegexNodeKind.Backref)
        {
            output.AddRange(n.Groups);
        }

        foreach (EcmaRegexNode child in n.Subs)
        {
            Compiler.CollectBackrefs(child, output);
        }
    }

    /// <summary>
    /// Shortest length any match of the node can have, saturating at NoMatch; an empty class, or an
    /// alternation with no arms, gives NoMatch.
    /// </summary>
    private static long MinLength(EcmaRegexNode n)
    {
        switch (n.Kind)
        {
            case EcmaRegexNodeKind.Char:
                return 1L;
            case EcmaRegexNodeKind.Set:
                return n.Set!.Length != 0 ? 1L : Compiler.NoMatch;
            case EcmaRegexNodeKind.Cat:
                long total = 0L;
                foreach (EcmaRegexNode child in n.Subs)
                {
                    total += Compiler.MinLength(child);
                    // Stops early once the sum saturates, so a failing term makes the whole
                    // concatenation NoMatch.
                    if (total >= Compiler.NoMatch)
                    {
                        return Compiler.NoMatch;
                    }
                }

                return total;
            // For `ab|c` the shortest arm gives 1.
            case EcmaRegexNodeKind.Alt:
                long shortest = Compiler.NoMatch;
                foreach (EcmaRegexNode child in n.Subs)
                {
                    shortest = Math.Min(shortest, Compiler.MinLength(child));
                }

                return shortest;
            case EcmaRegexNodeKind.Group:
                return Compiler.MinLength(n.Subs[0]);
            // Only Min matters; for `(?:ab|c){3}` the result is 1 * 3 = 3.
            case EcmaRegexNodeKind.Repeat:
                return Compiler.TimesNeed(n.Min, Compiler.MinLength(n.Subs[0]));
            // Assertions, backreferences, lookarounds and Empty contribute 0.
            default:
                return 0L;
        }
    }

    /// <summary>
    /// Whether the node may match the empty string.
    /// </summary>
    internal static bool Nullable(EcmaRegexNode n)
    {
        switch (n.Kind)
        {
            case EcmaRegexNodeKind.Char:
            case EcmaRegexNodeKind.Set:
                return false;
            case EcmaRegexNodeKind.Cat:
                foreach (EcmaRegexNode child in n.Subs)
                {
                    if (!Compiler.Nullable(child))
                    {
                        return false;
                    }
                }

                return true;
            case EcmaRegexNodeKind.Alt:
                foreach (EcmaRegexNode child in n.Subs)
                {
                    if (Compiler.Nullable(child))
                    {
                        return true;
                    }
                }

                return false;
            case EcmaRegexNodeKind.Group:
                return Compiler.Nullable(n.Subs[0]);
            // A repeat is nullable when it may run zero times or its body is.
            case EcmaRegexNodeKind.Repeat:
                return n.Min == 0 || Compiler.Nullable(n.Subs[0]);
            // Assertions, backreferences, lookarounds and Empty are taken as nullable.
            default:
                return true;
        }
    }

    /// <summary>
    /// Whether every path begins with the Bol assertion.
    /// </summary>
    private static bool StartsAtBol(EcmaRegexNode n)
    {
        switch (n.Kind)
        {
            case EcmaRegexNodeKind.Bol:
                return true;
            // Only the first term of a concatenation is checked.
            case EcmaRegexNodeKind.Cat:
                return Compiler.StartsAtBol(n.Subs[0]);
            case EcmaRegexNodeKind.Alt:
                foreach (EcmaRegexNode child in n.Subs)
                {
                    if (!Compiler.StartsAtBol(child))
                    {
                        return false;
                    }
                }

                return true;
            case EcmaRegexNodeKind.Group:
                return Compiler.StartsAtBol(n.Subs[0]);
            // A repeat must run at least once for its Bol to be guaranteed.
            case EcmaRegexNodeKind.Repeat:
                return n.Min >= 1 && Compiler.StartsAtBol(n.Subs[0]);
            default:
                return false;
        }
    }

    /// <summary>
    /// Appends the literal runes every match starts with, through groups of either kind;
    /// alternations contribute nothing.
    /// </summary>
    private static void LiteralPrefix(EcmaRegexNode n, StringBuilder prefix)
    {
        switch (n.Kind)
        {
            case EcmaRegexNodeKind.Char:
                if (Compiler.IsLiteralRune(n.CodePoint))
                {
                    Compiler.AppendRune(prefix, n.CodePoint);
                }

                return;
            case EcmaRegexNodeKind.Cat:
                // Appends leading literal-rune characters and stops at the first other term.
                foreach (EcmaRegexNode child in n.Subs)
                {
                    if (child.Kind != EcmaRegexNodeKind.Char || !Compiler.IsLiteralRune(child.CodePoint))
                    {
                        // Only when nothing was appended yet does a leading group continue the
                        // prefix, so `(ab)cd` gives "ab" while `ab(cd)` gives "ab" without looking
                        // inside the group.
                        if (prefix.Length == 0 && child.Kind == EcmaRegexNodeKind.Group)
                        {
                            Compiler.LiteralPrefix(child, prefix);
                        }

                        return;
                    }

                    Compiler.AppendRune(prefix, child.CodePoint);
                }

                return;
            case EcmaRegexNodeKind.Group:
                Compiler.LiteralPrefix(n.Subs[0], prefix);
                return;
            default:
                return;
        }
    }

    // Collects the ranges of characters a match may start with.
    // Returns false when the node always consumes, true when it may
    // match empty, and null when the first characters are unknown.
    private static bool? FirstChars(Compiler compiler, EcmaRegexNode n, List<int> pairs)
    {
        // pairs receives inclusive range bounds two at a time, the same layout as a Set's array.
        switch (n.Kind)
        {
            case EcmaRegexNodeKind.Char:
                pairs.Add(n.CodePoint);
                pairs.Add(n.CodePoint);
                return false;
            case EcmaRegexNodeKind.Set:
                // A class's range pairs are appended unchanged.
                pairs.AddRange(n.Set!);
                return false;
            // Scans terms until one always consumes; every nullable term before it adds its
            // characters too. For `a?[bc]` the pairs are 97, 97, 98, 99 and the result is false.
            case EcmaRegexNodeKind.Cat:
                foreach (EcmaRegexNode child in n.Subs)
                {
                    bool? nullable = Compiler.FirstChars(compiler, child, pairs);
                    if (!nullable.HasValue)
                    {
                        return null;
                    }

                    if (!nullable.Value)
                    {
                        return false;
                    }
                }

                return true;
            // The ranges of all arms are collected, and the alternation may match empty if any arm
            // can.
            case EcmaRegexNodeKind.Alt:
                bool any = false;
                foreach (EcmaRegexNode child in n.Subs)
                {
                    bool? nullable = Compiler.FirstChars(compiler, child, pairs);
                    if (!nullable.HasValue)
                    {
                        return null;
                    }

                    any |= nullable.Value;
                }

                return any;
            case EcmaRegexNodeKind.Group:
                return Compiler.FirstChars(compiler, n.Subs[0], pairs);
            // A repeat with Max 0 adds nothing and counts as empty; otherwise Min 0 also makes it
            // nullable.
            case EcmaRegexNodeKind.Repeat:
                if (n.Max == 0)
                {
                    return true;
                }

                bool? inner = Compiler.FirstChars(compiler, n.Subs[0], pairs);
                if (!inner.HasValue)
                {
                    return null;
                }

                return inner.Value || n.Min == 0;
            // A backreference's text is unknown, so the whole start set is abandoned.
            case EcmaRegexNodeKind.Backref:
                return null;
            // Assertions, lookarounds and Empty add nothing and let the scan continue past them.
            default:
                return true;
        }
    }

    internal static void AppendRune(StringBuilder sb, int r)
    {
        // Code points above the BMP are appended as a surrogate pair.
        if (r > 0xFFFF)
        {
            sb.Append(char.ConvertFromUtf32(r));
            return;
        }

        sb.Append((char)r);
    }

    /// <summary>
    /// Returns one CharSet per range array, creating it on first use.
    /// </summary>
    public CharSet Class(EcmaRegexNode n)
    {
        if (!sets.TryGetValue(n.Set!, out CharSet? set))
        {
            set = new(n.Set!);
            sets[n.Set!] = set;
        }

        return set;
    }

    /// <summary>
    /// Returns the new instruction's pc, which callers keep for later patching.
    /// </summary>
    private int Add(Inst i)
    {
        insts.Add(i);
        return insts.Count - 1;
    }

    /// <summary>
    /// The pc the next Add will use, which makes it a jump target for code not yet emitted.
    /// </summary>
    private int Pc() => insts.Count;

    // Memo points are recorded for up to two enclosing loops, all of
    // which must be simple; otherwise no point is assigned.
    private int Point()
    {
        // Returns 0, meaning no memo point, when memo is off or more than two loops enclose the
        // code.
        if (!memo || open.Count > MaxMemoLoops)
        {
            return 0;
        }

        // Loop fields stay -1 for slots with no enclosing loop, so a point outside any loop
        // records none.
        MemoPoint point = new()
        {
            Loop0 = -1,
            Loop1 = -1
        };
        // open[0] is the outermost loop, so Loop0 always describes it and Loop1 the inner one.
        for (int i = 0; i < open.Count; i++)
        {
            LoopContext loop = open[i];
            if (!loop.Simple)
            {
                return 0;
            }

            if (i == 0)
            {
                point.Loop0 = loop.Loop;
                point.Min0 = loop.Min;
            }
            else
            {
                point.Loop1 = loop.Loop;
                point.Min1 = loop.Min;
            }
        }

        // Returns a one-based number, so 0 stays free to mean none.
        points.Add(point);
        return points.Count;
    }

    /// <summary>
    /// Finds the lowest and highest slots of tracked capturing groups inside the node; false when
    /// there are none (lo stays above hi).
    /// </summary>
    private bool GroupRange(EcmaRegexNode n, out int lo, out int hi)
    {
        lo = int.MaxValue;
        hi = int.MinValue;
        WalkGroups(n, ref lo, ref hi);
        return lo <= hi;
    }

    private void WalkGroups(EcmaRegexNode n, ref int lo, ref int hi)
    {
        // Untracked groups have no slot and are skipped, though their children are still walked.
        if (n.Kind == EcmaRegexNodeKind.Group && n.Group > 0 && tracked.TryGetValue(n.Group, out int target))
        {
            lo = Math.Min(lo, target);
            hi = Math.Max(hi, target);
        }

        foreach (EcmaRegexNode child in n.Subs)
        {
            WalkGroups(child, ref lo, ref hi);
        }
    }

    /// <summary>
    /// Stores the text in UTF-16 and in its UTF-8 bytes and returns the index both lists share.
    /// </summary>
    private int Literal(List<int> runes)
    {
        StringBuilder utf16 = new();
        foreach (int r in runes)
        {
            Compiler.AppendRune(utf16, r);
        }

        string value = utf16.ToString();
        utf16Literals.Add(value);
        utf8Literals.Add(Encoding.UTF8.GetBytes(value));
        return utf16Literals.Count - 1;
    }

    /// <summary>
    /// Appends the node's instructions at the end of the list; back emits them for a lookbehind, so
    /// concatenations run in reverse and readers use the Back variants.
    /// </summary>
    private void Emit(EcmaRegexNode n, bool back)
    {
        DeepStack.Ensure();
        switch (n.Kind)
        {
            // The forward Char instruction also takes non-literal runes that the Cat path does not
            // merge into a Lit.
            case EcmaRegexNodeKind.Char:
                Add(new(back ? Op.CharBack : Op.Char)
                {
                    R = n.CodePoint
                });
                break;
            case EcmaRegexNodeKind.Set:
                CharSet set = Class(n);
                // An empty class becomes Fail, which Needs and Quicks treat as a dead end.
                if (set.IsEmpty)
                {
                    Add(new(Op.Fail));
                }
                else
                {
                    Add(new(back ? Op.SetBack : Op.Set)
                    {
                        Set = set
                    });
                }

                break;
            case EcmaRegexNodeKind.Cat:
                // Backward emission reverses the terms and never merges literals.
                if (back)
                {
                    for (int i = n.Subs.Length - 1; i >= 0; --i)
                    {
                        Emit(n.Subs[i], back: true);
                    }
                }
                else
                {
                    // Runs of two or more literal characters become a
                    // single literal instruction.
                    int j = 0;
                    List<int> lit = [];
                    while (j < n.Subs.Length)
                    {
                        int end = j;
                        lit.Clear();
                        while (end < n.Subs.Length &&
                               n.Subs[end].Kind == EcmaRegexNodeKind.Char &&
                               Compiler.IsLiteralRune(n.Subs[end].CodePoint))
                        {
                            lit.Add(n.Subs[end].CodePoint);
                            end++;
                        }

                        // Len is the number of code points and R the first one, which Quicks uses
                        // as the next character.
                        if (end - j >= 2)
                        {
                            Add(
                                new(Op.Lit)
                                {
                                    Lit = Literal(lit),
                                    Len = lit.Count,
                                    R = lit[0]
                                });
                            j = end;
                        }
                        else
                        {
                            // A single character or non-literal term is emitted on its own.
                            Emit(n.Subs[j], back: false);
                            j++;
                        }
                    }
                }

                break;
            // For `a|b|c` the layout is Split(1, 3), a, Jmp, Split(4, 6), b, Jmp, c, and both
            // jumps are patched to 7.
            case EcmaRegexNodeKind.Alt:
                List<int> exits = [];
                for (int i = 0; i < n.Subs.Length; ++i)
                {
                    // The last arm needs no Split and no Jmp; it simply falls through to the end.
                    if (i == n.Subs.Length - 1)
                    {
                        Emit(n.Subs[i], back);
                        break;
                    }

                    // Each Split gets its own memo point, and pointOf records the first one for
                    // the whole alternation.
                    int at = Point();
                    if (i == 0)
                    {
                        pointOf[n] = at;
                    }

                    int split = Add(new(Op.Split)
                    {
                        M = at
                    });
                    // X is the arm about to be emitted; Y, set after the arm's Jmp, is where the
                    // next arm starts.
                    SetX(split, Pc());
                    Emit(n.Subs[i], back);
                    exits.Add(Add(new(Op.Jmp)));
                    SetY(split, Pc());
                }

                foreach (int exit in exits)
                {
                    SetX(exit, Pc());
                }

                break;
            case EcmaRegexNodeKind.Empty:
                break;
            case EcmaRegexNodeKind.Group:
                // Non-capturing and untracked groups emit only their body.
                if (n.Group == 0 || !tracked.TryGetValue(n.Group, out int slot))
                {
                    Emit(n.Subs[0], back);
                }
                else
                {
                    // SaveTmp opens the slot before the body and Capture closes it afterwards;
                    // Flag tells Capture the body was emitted backwards.
                    Add(new(Op.SaveTmp)
                    {
                        A = slot
                    });
                    Emit(n.Subs[0], back);
                    Add(new(Op.Capture)
                    {
                        A = slot,
                        Flag = back
                    });
                }

                break;
            case EcmaRegexNodeKind.Bol:
                Add(new(Op.Bol));
                break;
            case EcmaRegexNodeKind.Eol:
                Add(new(Op.Eol));
                break;
            case EcmaRegexNodeKind.LineStart:
                Add(new(Op.LineStart));
                break;
            case EcmaRegexNodeKind.LineEnd:
                Add(new(Op.LineEnd));
                break;
            case EcmaRegexNodeKind.WordBoundary:
                Add(new(n.Fold ? Op.WordBoundaryFold : Op.WordBoundary));
                break;
            case EcmaRegexNodeKind.NotWordBoundary:
                Add(new(n.Fold ? Op.NotWordBoundaryFold : Op.NotWordBoundary));
                break;
            // The op is picked by case folding first, then by unicode mode (code points versus
            // code units), then by direction.
            case EcmaRegexNodeKind.Backref:
                Op backrefOp = n.Fold
                    ? (back
                        ? Op.BackrefFoldBack
                        : Op.BackrefFold)
                    : unicode
                        ? (back
                            ? Op.BackrefBack
                            : Op.Backref)
                        : (back
                            ? Op.BackrefUnitsBack
                            : Op.BackrefUnits);
                // One instruction is emitted per listed group, in order; every listed group has a
                // slot, since the backref collection in Compile covers all of them or trackAll
                // covers every group.
                foreach (int group in n.Groups)
                {
                    Add(
                        new(backrefOp)
                        {
                            A = tracked[group],
                            B = (int)n.FoldVersion,
                            Flag = unicode
                        });
                }

                break;
            case EcmaRegexNodeKind.Look:
                // The guard's X is patched below to point past the body's terminal, which is where
                // Needs and Quicks continue.
                int guard = Add(new(Op.Look)
                {
                    Flag = n.Negative
                });

                // The lookaround body is emitted outside the enclosing
                // loop contexts, which are restored afterwards.
                LoopContext[] outer = [.. open];
                open.Clear();
                // A lookbehind body is emitted backwards, and with no open loops any memo point
                // inside it records no enclosing loop.
                Emit(n.Subs[0], back: n.Behind);
                open.Clear();
                open.AddRange(outer);
                // LookFail ends a negative body and LookOk a positive one.
                Add(n.Negative
                    ? new(Op.LookFail)
                    : new(Op.LookOk));
                SetX(guard, Pc());
                break;
            case EcmaRegexNodeKind.Repeat:
                EmitRepeat(n, back);
                break;
            // Reaching here means a node kind with no emission rule.
            default:
                throw new InvalidOperationException("Unknown node kind " + n.Kind.ToString());
        }
    }

    /// <summary>
    /// Reads the element, sets its X and writes it back into the list.
    /// </summary>
    private void SetX(int at, int x)
    {
        Inst i = insts[at];
        i.X = x;
        insts[at] = i;
    }

    /// <summary>
    /// Same read-modify-write as SetX, for the second target.
    /// </summary>
    private void SetY(int at, int y)
    {
        Inst i = insts[at];
        i.Y = y;
        insts[at] = i;
    }

    /// <summary>
    /// Records one enclosing counted loop: its number, its minimum count, and whether it may carry
    /// memo points (Simple).
    /// </summary>
    private readonly struct LoopContext
    {
        public LoopContext(int loop, int min, bool simple)
        {
            Loop = loop;
            Min = min;
            Simple = simple;
        }

        public int Loop
        {
            get;
        }

        public int Min
        {
            get;
        }

        public bool Simple
        {
            get;
        }
    }

    // Emits a loop body, first clearing the captures it holds when
    // requested.
    private void EmitBody(EcmaRegexNode body, bool back, bool clear, int lo, int hi)
    {
        // The Clear covers the slot range GroupRange found, so each iteration starts with the
        // body's captures reset, as ECMAScript requires for quantified atoms.
        if (clear)
        {
            Add(new(Op.Clear)
            {
                A = lo, B = hi
            });
        }

        Emit(body, back);
    }

    /// <summary>
    /// A Split with a fresh memo point and unset targets, which SetSplit fills once both ends
    /// exist.
    /// </summary>
    private int Split()
    {
        return Add(new(Op.Split)
        {
            M = Point()
        });
    }

    // The enter edge is tried first unless the loop is lazy.
    private void SetSplit(bool lazy, int at, int enter, int exit)
    {
        // X receives the enter edge for greedy loops and the exit edge for lazy ones.
        Inst inst = insts[at];
        if (lazy)
        {
            inst.X = exit;
            inst.Y = enter;
        }
        else
        {
            inst.X = enter;
            inst.Y = exit;
        }

        insts[at] = inst;
    }

    private void EmitRepeat(EcmaRegexNode n, bool back)
    {
        EcmaRegexNode body = n.Subs[0];
        // A `{0}` repeat emits nothing.
        if (n.Max == 0)
        {
            return;
        }

        int lo = n.Min;
        int hi = n.Max;

        // Only forward repeats of a character or nonempty class become one Rep; lookbehind bodies
        // and empty classes take the general path.
        if (!back && (body.Kind == EcmaRegexNodeKind.Char || (body.Kind == EcmaRegexNodeKind.Set &&
            !Class(body).IsEmpty)))
        {
            // The memo point is taken before the Rep is added and reflects the loops enclosing it.
            int at = Point();
            pointOf[n] = at;
            Add(
                new(n.Lazy
                    ? Op.RepLazy
                    : Op.Rep)
                {
                    R = body.CodePoint,
                    Set = body.Kind == EcmaRegexNodeKind.Set
                        ? Class(body)
                        : null,
                    Min = lo,
                    Max = hi,
                    M = at
                });
            return;
        }

        // clear is true only when the body holds tracked captures.
        bool clear = GroupRange(body, out int clo, out int chi);

        // Bodies that always consume avoid a counter for `*`, `+` and `?`; nullable bodies and
        // every other count use the counted loop below.
        if (!Compiler.Nullable(body))
        {
            // A body that always consumes needs no loop counter for
            // `*`, `+` and `?`.
            if (lo == 0 && hi == EcmaRegexNode.Unbounded)
            {
                // Layout for `*`: Split(start, exit), body, Jmp back to the Split.
                int split = Split();
                int start = Pc();
                EmitBody(body, back, clear, clo, chi);
                Add(new(Op.Jmp)
                {
                    X = split
                });
                int exit = Pc();
                SetSplit(n.Lazy, split, start, exit);
                return;
            }

            // Layout for `+`: body, then Split(start, exit); the body runs once before any choice.
            if (lo == 1 && hi == EcmaRegexNode.Unbounded)
            {
                int start = Pc();
                EmitBody(body, back, clear, clo, chi);
                int split = Split();
                int exit = Pc();
                SetSplit(n.Lazy, split, start, exit);
                return;
            }

            if (lo == 0 && hi == 1)
            {
                int split = Split();
                // The `?` Split's memo point is recorded for the node, like Rep and the first
                // alternation Split.
                pointOf[n] = insts[split].M;

                int start = Pc();
                EmitBody(body, back, clear, clo, chi);
                int exit = Pc();
                SetSplit(n.Lazy, split, start, exit);
                return;
            }
        }

        // General loop layout: LoopInit, Loop, LoopIter, body, Jmp to Loop; the Loop's X is
        // patched to the exit.
        int loop = loops++;
        Add(new(Op.LoopInit)
        {
            A = loop
        });
        // Iter feeds Needs through TimesNeed; backward bodies add nothing to the forward need.
        long need = back
            ? 0L
            : Compiler.MinLength(body);

        // Unbounded loops with a minimum of at most one get a memo
        // point and count as simple for the memo points inside them.
        bool simple = hi == EcmaRegexNode.Unbounded && lo <= 1;
        // The point is taken before this loop joins open, so it records only the loops around this
        // one.
        int point = simple
            ? Point()
            : 0;
        // Need on this instruction is filled in later by SetNeeds.
        int loopPc = Add(
            new(Op.Loop)
            {
                A = loop,
                Min = lo,
                Max = hi,
                Flag = n.Lazy,
                Iter = (int)Math.Min(need, int.MaxValue),
                M = point
            });
        Add(new(Op.LoopIter)
        {
            A = loop
        });
        // Pushed only while the body is emitted, so memo points inside the body see this loop.
        open.Add(new(loop, lo, simple));
        EmitBody(body, back, clear, clo, chi);
        open.RemoveAt(open.Count - 1);
        Add(new(Op.Jmp)
        {
            X = loopPc
        });
        // The exit is the instruction after the back jump, which Needs and Quicks reach through X.
        SetX(loopPc, Pc());
    }
}
