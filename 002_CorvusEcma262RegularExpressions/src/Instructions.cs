/*
 * Holds the data a compiled regular expression passes to its runtime: a table of known opcodes,
 * the Inst record for each instruction, per-loop memo slots, the Quick filter of code units that
 * may start a match, and the Program that bundles them all. The Program constructor turns prefix,
 * required and after-loop literals and case-form tables into UTF-8 and UTF-16 needles up front.
 * SetShape runs on a built Program and reads those needles to sort simple patterns into shapes
 * that searches can handle directly. Quick values are built with AddRune, AddSet, Union and
 * Intersect, then checked at each position through Allows. Search automata are built lazily and
 * shared between threads.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// The instruction set recognized by the runtime machine.
/// </summary>
internal static class Instructions
{
    /// <summary>Whether <paramref name="op"/> is an instruction the runtime machine implements.</summary>
    public static bool IsKnown(int op) => (uint)op < (uint)Known.Length && Known[op];

    /// <summary>
    /// Builds a 256-entry lookup table with one true slot for each declared Op value, cast to a
    /// byte, so IsKnown needs just one array read.
    /// </summary>
    private static bool[] MakeKnown()
    {
        bool[] known = new bool[256];
        foreach (Op o in Enum.GetValues<Op>())
        {
            // Duplicate enum values simply set the same slot twice.
            known[(byte)o] = true;
        }

        return known;
    }

    /// <summary>
    /// Built once when the class is first used; IsKnown casts to uint first, so negative opcodes
    /// fail the bounds check instead of indexing the array.
    /// </summary>
    private static readonly bool[] Known = MakeKnown();
}

/// <summary>An instruction for the runtime machine.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public struct Inst
{
    private Op op;

    /// <summary>
    /// Only this constructor sets Lit to -1; a default(Inst) leaves Lit at 0, like every other
    /// field.
    /// </summary>
    public Inst(Op op)
    {
        this.op = op;
        this.Lit = -1;
    }

    public Op Op
    {
        readonly get => this.op;
        set => this.op = value;
    }

    public bool Flag { readonly get; set; }

    public int R { readonly get; set; }

    public CharSet? Set { readonly get; set; }

    public int Lit { readonly get; set; }

    public int Len { readonly get; set; }

    public int X { readonly get; set; }

    public int Y { readonly get; set; }

    public int A { readonly get; set; }

    public int B { readonly get; set; }

    /// <summary>Minimum iterations of a quantifier.</summary>
    public int Min { readonly get; set; }

    /// <summary>Maximum iterations of a quantifier; negative when unbounded.</summary>
    public int Max { readonly get; set; }

    public int Need { readonly get; set; }

    public int Iter { readonly get; set; }

    public int M { readonly get; set; }

    public bool Atomic { readonly get; set; }
}

/// <summary>Memo slots for a loop or quantifier.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public struct MemoPoint
{
    public int Loop0 { get; set; }
    public int Loop1 { get; set; }
    public int Min0 { get; set; }
    public int Min1 { get; set; }
}

/// <summary>Quick failure guard: set of code units that may start a match.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public struct Quick : IEquatable<Quick>
{
    /// <summary>ASCII codepoints 0..63 as a bitmap (low part).</summary>
    public ulong Ascii0
    {
        readonly get; set;
    }

    /// <summary>ASCII codepoints 64..127 as a bitmap (high part).</summary>
    public ulong Ascii1
    {
        readonly get; set;
    }

    /// <summary>Non-ASCII code units (>= 128) may start a match.</summary>
    public bool Other
    {
        readonly get; set;
    }

    /// <summary>Any code unit may start a match before the end of input.</summary>
    public bool Mid
    {
        readonly get; set;
    }

    /// <summary>A match may start at the end of input.</summary>
    public bool End
    {
        readonly get; set;
    }

    /// <summary>Whether <paramref name="input"/> may begin a match at <paramref name="pos"/>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Allows<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int pos)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The end-of-input case is checked first because there is no code unit to read there, and
        // only End decides it.
        if (pos >= input.Length)
        {
            return this.End;
        }

        // Mid means any code unit may start a match, so no bitmap lookup is needed.
        if (this.Mid)
        {
            return true;
        }

        // The encoding reads one code unit at pos; only values below 128 are looked up in the
        // bitmaps. For example, 65 selects bit 1 of Ascii1.
        int cp = default(TEncoding).Unit(input, pos);
        if (cp < 128)
        {
            return cp < 64 ? ((this.Ascii0 >> cp) & 1) != 0 : ((this.Ascii1 >> (cp - 64)) & 1) != 0;
        }

        // Any code unit of 128 or above falls under the single Other flag, whatever its value.
        return this.Other;
    }

    /// <summary>Only ASCII code units may start a match.</summary>
    public readonly bool AsciiOnly => !this.Other && !this.Mid;

    /// <summary>The ASCII bytes that may begin a match.</summary>
    public SearchValues<byte> AllowedBytes => this.allowedBytes ??= SearchValues.Create(this.Allowed<byte>());

    /// <summary>The ASCII characters that may begin a match.</summary>
    public SearchValues<char> AllowedChars => this.allowedChars ??= SearchValues.Create(this.Allowed<char>());

    private SearchValues<byte>? allowedBytes;

    private SearchValues<char>? allowedChars;

    /// <summary>
    /// Turns the two bitmaps into an array of the ASCII values whose bit is set, in ascending
    /// order, to seed SearchValues; the typeof test chooses a byte or char conversion per element.
    /// </summary>
    private readonly TUnit[] Allowed<TUnit>()
        where TUnit : unmanaged
    {
        List<TUnit> allowed = [];
        for (int c = 0; c < 128; c++)
        {
            if (c < 64 ? ((this.Ascii0 >> c) & 1) != 0 : ((this.Ascii1 >> (c - 64)) & 1) != 0)
            {
                // The cast through object is how a plain int becomes the generic TUnit here; the
                // callers in this type pass only byte and char.
                allowed.Add(typeof(TUnit) == typeof(byte) ? (TUnit)(object)(byte)c : (TUnit)(object)(char)c);
            }
        }

        return [.. allowed];
    }

    /// <summary>
    /// A filter that lets every position pass: both bitmaps are full and Other, Mid and End are all
    /// set, so Allows always returns true.
    /// </summary>
    public static Quick All => new()
    {
        Ascii0 = ulong.MaxValue,
        Ascii1 = ulong.MaxValue,
        Other = true,
        Mid = true,
        End = true,
    };

    /// <summary>
    /// Values 0 to 127 set one bitmap bit, for example 97 sets bit 33 of Ascii1; anything else,
    /// negative values included, only sets Other.
    /// </summary>
    public void AddRune(int r)
    {
        if (r >= 0 && r < 128)
        {
            if (r < 64)
            {
                this.Ascii0 |= 1UL << r;
            }
            else
            {
                this.Ascii1 |= 1UL << (r - 64);
            }
        }
        else
        {
            this.Other = true;
        }
    }

    /// <summary>
    /// Merges a character set by ORing its ASCII bitmaps in and raising Other when the set has any
    /// non-ASCII member; a set never clears a bit that is already set.
    /// </summary>
    public void AddSet(CharSet s)
    {
        this.Ascii0 |= s.Ascii0;
        this.Ascii1 |= s.Ascii1;
        if (s.HasNonAscii)
        {
            this.Other = true;
        }
    }

    /// <summary>
    /// Widens this filter so it allows every position either filter allows.
    /// </summary>
    public void Union(Quick o)
    {
        this.Ascii0 |= o.Ascii0;
        this.Ascii1 |= o.Ascii1;
        this.Other |= o.Other;
        this.Mid |= o.Mid;
        this.End |= o.End;
    }

    /// <summary>
    /// Narrows this filter to the positions both filters allow, flag by flag and bit by bit.
    /// </summary>
    public void Intersect(Quick b)
    {
        this.Ascii0 &= b.Ascii0;
        this.Ascii1 &= b.Ascii1;
        this.Other &= b.Other;
        this.Mid &= b.Mid;
        this.End &= b.End;
    }

    public readonly bool Equals(Quick other)
    {
        return this.Ascii0 == other.Ascii0
            && this.Ascii1 == other.Ascii1
            && this.Other == other.Other
            && this.Mid == other.Mid
            && this.End == other.End;
    }

    public override readonly bool Equals(object? obj) => obj is Quick q && this.Equals(q);

    /// <summary>
    /// Hashes only the two bitmaps; values that are equal under Equals share those bitmaps, so they
    /// still hash the same.
    /// </summary>
    public override readonly int GetHashCode()
    {
        return (this.Ascii0.GetHashCode() * 31) + this.Ascii1.GetHashCode();
    }
}

/// <summary>Compiled program.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class Program
{
    /// <summary>
    /// Cached search automata, filled once by Automata() or set directly through SetAutomata.
    /// </summary>
    private SearchAutomata? automata;

    public Program(
        Inst[] insts,
        int groups,
        int loops,
        bool units,
        bool anchored,
        string prefix,
        int need,
        MemoPoint[] points,
        Quick[] quick,
        CharSet? first,
        byte[][] utf8Literals,
        string[] utf16Literals,
        string required,
        int requiredOffset,
        int[][] caseForms,
        int requiredOffsetUtf8,
        CharSet? loopSet,
        int loopMin,
        string afterLoop,
        bool skipRun,
        int requiredCount,
        int afterLoopMax = -1,
        AlternationSearch? afterLoopAlternation = null,
        int requiredCountMax = -1,
        CharSet[]? afterLoopSets = null,
        int[]? afterLoopMins = null,
        AlternationSearch? requiredAlternation = null,
        int requiredAlternationLo = 0,
        int requiredAlternationHi = 0)
    {
        this.RequiredAlternation = requiredAlternation;
        this.RequiredAlternationLo = requiredAlternationLo;
        this.RequiredAlternationHi = requiredAlternationHi;
        this.RequiredCountMax = requiredCountMax;
        // With no explicit after-loop sets, the single loop set becomes the one entry, or there
        // are none when loopSet is null; the minimums likewise default to just loopMin.
        this.AfterLoopSets = afterLoopSets ?? (loopSet == null ? [] : [loopSet]);
        this.AfterLoopMins = afterLoopMins ?? [loopMin];
        this.AfterLoopMax = afterLoopMax;
        this.AfterLoopAlternation = afterLoopAlternation;
        this.RequiredOffsetUtf8 = requiredOffsetUtf8;
        this.RequiredCount = requiredCount;
        this.CaseCharacters = caseForms.Length;
        this.CaseForms = caseForms;
        // Case-form needles are built only when some case-insensitive characters exist; otherwise
        // the case needle, extras and window properties keep their defaults.
        if (caseForms.Length != 0)
        {
            // Forms returns one needle per encoding plus the code points it could not cover and a
            // window size; a needle is kept only if CanSearch reports it usable.
            Needle<ushort> utf16 = Needles.Forms<ushort>(caseForms, false, out int[] utf16Extras, out int utf16Window);
            Needle<byte> utf8 = Needles.Forms<byte>(caseForms, true, out int[] utf8Extras, out int utf8Window);
            this.CaseNeedleUtf16 = utf16.CanSearch ? utf16 : null;
            this.CaseNeedleUtf8 = utf8.CanSearch ? utf8 : null;
            // Each leftover code point becomes its own string through Rune and is searched for
            // with a multi-needle; an empty leftover list means no extras searcher.
            this.CaseExtrasUtf16 = utf16Extras.Length == 0 ? null : Needles.Multi<ushort>(Array.ConvertAll(utf16Extras, Rune), false, false);
            this.CaseExtrasUtf8 = utf8Extras.Length == 0 ? null : Needles.Multi<byte>(Array.ConvertAll(utf8Extras, Rune), true, true);
            this.CaseWindowUtf16 = utf16Window;
            this.CaseWindowUtf8 = utf8Window;
        }

        this.LoopSet = loopSet;
        this.LoopMin = loopMin;
        this.AfterLoopUtf16 = afterLoop;
        // The after-loop, required and prefix literals are all kept both as strings and as UTF-8
        // bytes, so searches over either encoding need no conversion.
        this.AfterLoopUtf8 = System.Text.Encoding.UTF8.GetBytes(afterLoop);
        this.SkipRun = skipRun;
        this.FirstIsSmall = first is not null && first.IsSmall;
        // Empty literals get a null needle instead of one built from an empty string.
        this.Utf8PrefixNeedle = prefix.Length == 0 ? null : Needles.Utf8(prefix);
        this.RequiredUtf8Needle = required.Length == 0 ? null : Needles.Utf8(required);
        this.AfterLoopUtf8Needle = afterLoop.Length == 0 ? null : Needles.Utf8(afterLoop);
        this.Utf16PrefixNeedle = prefix.Length == 0 ? null : Needles.Utf16(prefix);
        this.RequiredUtf16Needle = required.Length == 0 ? null : Needles.Utf16(required);
        this.AfterLoopUtf16Needle = afterLoop.Length == 0 ? null : Needles.Utf16(afterLoop);
        this.RequiredUtf16 = required;
        this.RequiredUtf8 = System.Text.Encoding.UTF8.GetBytes(required);
        this.RequiredOffset = requiredOffset;
        this.Insts = insts;
        this.Groups = groups;
        this.Loops = loops;
        this.Units = units;
        this.Anchored = anchored;
        this.Utf16Prefix = prefix;
        this.Utf8Prefix = System.Text.Encoding.UTF8.GetBytes(prefix);
        this.Need = need;
        this.Points = points;
        this.Quick = quick;
        this.First = first;
        this.Utf8Literals = utf8Literals;
        this.Utf16Literals = utf16Literals;
    }

    public Inst[] Insts { get; }

    public int Groups { get; }

    public int Loops { get; }

    public bool Units { get; }

    public bool Anchored { get; }

    public string Utf16Prefix { get; }

    public byte[] Utf8Prefix { get; }

    /// <summary>
    /// The generated runner that finds matches, or <see langword="null"/> when there is none.
    /// </summary>
    public GeneratedRunner? Runner { get; set; }

    public Needle<byte> Utf8PrefixNeedle { get; }

    public Needle<ushort> Utf16PrefixNeedle { get; }

    public Needle<ushort> RequiredUtf16Needle { get; }

    public Needle<ushort> AfterLoopUtf16Needle { get; }

    public Needle<byte> RequiredUtf8Needle { get; }

    public Needle<byte> AfterLoopUtf8Needle { get; }

    public int Need { get; }

    public MemoPoint[] Points { get; }

    public Quick[] Quick { get; }

    public CharSet? First { get; }

    public byte[][] Utf8Literals { get; }

    public string RequiredUtf16 { get; }

    public byte[] RequiredUtf8 { get; }

    public int RequiredOffset { get; }

    /// <summary>
    /// The number of case-insensitive characters whose forms are searched for.
    /// </summary>
    public int CaseCharacters { get; }

    public Needle<ushort>? CaseNeedleUtf16 { get; }

    public Needle<byte>? CaseNeedleUtf8 { get; }

    public MultiNeedle<ushort>? CaseExtrasUtf16 { get; }

    public MultiNeedle<byte>? CaseExtrasUtf8 { get; }

    public int CaseWindowUtf16 { get; }

    public int CaseWindowUtf8 { get; }

    public bool FirstIsSmall { get; }

    public SimpleShape Shape { get; private set; }

    public CharSet? ShapeSet { get; private set; }

    public bool LeadingWordBoundary { get; internal set; }

    public bool AfterLoopEveryStart { get; internal set; }

    public bool UsesCursor { get; internal set; }

    internal IReadOnlyDictionary<int, int> TrackedGroups { get; set; } = new Dictionary<int, int>();

    internal IReadOnlyDictionary<EcmaRegexNode, int> PointOf { get; set; } = new Dictionary<EcmaRegexNode, int>();

    internal EcmaRegexNode? Root { get; set; }

    internal EcmaRegexNode? AutomatonRoot { get; set; }

    internal bool ForwardSearch { get; set; }

    internal EcmaRegexNode[][]? WindowPrefixes { get; set; }

    internal bool HasWindow { get; set; }

    internal EcmaRegexNode? WindowRest { get; set; }

    internal bool Unicode { get; set; }

    internal int[][] CaseForms { get; }

    internal void SetAutomata(SearchAutomata automata)
    {
        this.automata = automata;
    }

    internal SearchAutomata Automata()
    {
        // Volatile.Read makes sure that an automaton published by another thread is seen fully
        // built.
        SearchAutomata? current = Volatile.Read(ref this.automata);
        if (current == null)
        {
            // Concurrent callers may each call Build, but CompareExchange stores only the first
            // result, so every caller then reads the same instance from the field.
            Interlocked.CompareExchange(ref this.automata, SearchAutomata.Build(this), null);
            current = this.automata!;
        }

        return current;
    }

    /// <summary>
    /// Encodes one code point as a string through Compiler.AppendRune, for use as a search needle.
    /// </summary>
    private static string Rune(int codePoint)
    {
        System.Text.StringBuilder e = new();
        Compiler.AppendRune(e, codePoint);
        return e.ToString();
    }

    /// <summary>Builds two-character needles from the members of the first two instructions.</summary>
    private static string[] MakePairNeedles(Inst[] insts)
    {
        // At least three instructions are needed: two to pair up plus the trailing one, which is
        // Match when called from SetShape.
        if (insts.Length < 3)
        {
            return [];
        }

        // Each of the two leading instructions may give at most four literal members, so there are
        // at most sixteen pairs.
        List<int> first = Members(insts[0], 4), second = Members(insts[1], 4);
        if (first.Count == 0 || second.Count == 0)
        {
            return [];
        }

        List<string> pairs = [];
        // Builds every combination; for example, members a,b followed by x,y give "ax", "ay", "bx"
        // and "by".
        foreach (int a in first)
        {
            foreach (int b in second)
            {
                System.Text.StringBuilder sb = new();
                Compiler.AppendRune(sb, a);
                Compiler.AppendRune(sb, b);
                pairs.Add(sb.ToString());
            }
        }

        return [.. pairs];
    }

    /// <summary>The literal members of an instruction, or none when there are more than <paramref name="most"/> or one is not a literal.</summary>
    private static List<int> Members(Inst i, int most)
    {
        // An instruction without a set has its single code point in R, which counts only if it is
        // a literal rune.
        List<int> rs = [];
        if (i.Set == null)
        {
            if (Compiler.IsLiteralRune(i.R))
            {
                rs.Add(i.R);
            }

            return rs;
        }

        // Ranges holds inclusive low/high pairs, so each step of k covers one range from ranges[k]
        // to ranges[k + 1].
        int[] ranges = i.Set.Ranges;
        for (int k = 0; k < ranges.Length; k += 2)
        {
            for (int c = ranges[k]; c <= ranges[k + 1]; c++)
            {
                // Any non-literal member, or a member past the limit, throws away the whole list;
                // with most = 4, a fifth member returns empty.
                if (!Compiler.IsLiteralRune(c) || rs.Count >= most)
                {
                    return [];
                }

                rs.Add(c);
            }
        }

        return rs;
    }

    /// <summary>Repeats each point twice.</summary>
    private static int[] Pairs(int[] points)
    {
        int[] pairs = new int[points.Length * 2];
        for (int i = 0; i < points.Length; i++)
        {
            pairs[2 * i] = points[i];
            pairs[(2 * i) + 1] = points[i];
        }

        return pairs;
    }

    internal string[] ShapeAlternatives { get; private set; } = [];

    internal int[][][] ShapeCaseAlternatives { get; private set; } = [];

    public string[] PairNeedles { get; private set; } = [];

    public Needle<byte>[] PairNeedlesUtf8 { get; private set; } = [];

    public Needle<ushort>[] PairNeedlesUtf16 { get; private set; } = [];

    public AlternationSearch? Alternation { get; private set; }

    public AlternationSearch? AfterLoopAlternation { get; }

    /// <summary><c>-1</c> when the loop is unbounded.</summary>
    public int AfterLoopMax { get; }

    public CharSet[] AfterLoopSets { get; }

    public int[] AfterLoopMins { get; }

    /// <summary>Searches for any of <see cref="PairNeedlesUtf8"/> at once.</summary>
    public MultiNeedle<byte>? PairMultiUtf8 { get; private set; }

    public MultiNeedle<ushort>? PairMultiUtf16 { get; private set; }

    public int RequiredOffsetUtf8 { get; }

    public int RequiredCount { get; }

    public int RequiredCountMax { get; }

    public AlternationSearch? RequiredAlternation { get; }

    public int RequiredAlternationLo { get; }

    public int RequiredAlternationHi { get; }

    /// <summary>The loop body's members, as a set.</summary>
    public CharSet? LoopSet { get; }

    public int LoopMin { get; }

    /// <summary>Literal that must follow the leading set loop (UTF-16 view).</summary>
    public string AfterLoopUtf16 { get; }

    /// <summary>Literal that must follow the leading set loop, encoded like <see cref="RequiredUtf8"/>.</summary>
    public byte[] AfterLoopUtf8 { get; }

    public bool SkipRun { get; }

    public string[] Utf16Literals { get; }

    /// <summary>
    /// Records the alternatives and then picks the first shape whose test passes; the order of the
    /// tests matters, because later tests assume earlier ones failed.
    /// </summary>
    internal void SetShape(string[] alternatives, int[][][] caseAlternatives)
    {
        this.ShapeAlternatives = alternatives;
        this.ShapeCaseAlternatives = caseAlternatives;
        Inst[] insts = this.Insts;
        // Shapes apply only to patterns without capture groups or anchoring whose program ends in
        // Match; otherwise Shape keeps its default value.
        if (this.Groups != 0 || this.Anchored || insts.Length < 2 || insts[insts.Length - 1].Op != Op.Match)
        {
            return;
        }

        // Two instructions means one real instruction before Match; a single literal with a
        // non-empty prefix can be found by searching for that prefix alone.
        if (insts.Length == 2 && (insts[0].Op == Op.Lit || insts[0].Op == Op.Char) && this.Utf16Prefix.Length != 0)
        {
            this.Shape = SimpleShape.Literal;
            return;
        }

        if (insts.Length == 2 && insts[0].Op == Op.Set)
        {
            this.Shape = SimpleShape.Set;
            this.ShapeSet = insts[0].Set;
            return;
        }

        // One set loop with no upper bound and a minimum of 0 or 1, followed by Match.
        if (insts.Length == 2 && insts[0].Op == Op.Rep && insts[0].Max < 0 && insts[0].Min <= 1 && insts[0].Set != null)
        {
            this.Shape = SimpleShape.Loop;
            this.ShapeSet = insts[0].Set;
            return;
        }

        // Literal alternation needs at least two alternatives and a known first-character set.
        if (alternatives.Length >= 2 && this.First != null)
        {
            this.Shape = SimpleShape.LiteralAlternation;
            this.Alternation = AlternationSearch.Create(alternatives);
            return;
        }

        // If case-form alternatives exist but CreateForms returns null, the method still returns
        // here without setting any shape.
        if (caseAlternatives.Length >= 2 && this.First != null)
        {
            AlternationSearch forms = AlternationSearch.CreateForms(caseAlternatives);
            if (forms != null)
            {
                this.Shape = SimpleShape.LiteralAlternation;
                this.Alternation = forms;
            }

            return;
        }

        // The remaining shapes apply only when every instruction before Match matches exactly one
        // character, through a Set or a Char.
        for (int i = 0; i < insts.Length - 1; i++)
        {
            if (insts[i].Op != Op.Set && insts[i].Op != Op.Char)
            {
                return;
            }
        }

        // Chosen when every one of those instructions is a case-insensitive character and both
        // encodings have a usable case needle.
        if (this.CaseCharacters != 0 && this.CaseCharacters == insts.Length - 1
            && this.CaseNeedleUtf16 != null && this.CaseNeedleUtf8 != null)
        {
            this.Shape = SimpleShape.CaseLiteral;
            return;
        }

        // A fixed-length sequence with no required literal falls back to two-character pair
        // needles; when the first two instructions are too broad, the pair arrays stay empty and
        // no multi-needle is built.
        if (this.First != null && this.RequiredUtf16.Length == 0)
        {
            this.Shape = SimpleShape.Sequence;
            this.PairNeedles = MakePairNeedles(insts);
            this.PairNeedlesUtf8 = new Needle<byte>[this.PairNeedles.Length];
            this.PairNeedlesUtf16 = new Needle<ushort>[this.PairNeedles.Length];
            for (int i = 0; i < this.PairNeedles.Length; i++)
            {
                this.PairNeedlesUtf8[i] = Needles.Utf8(this.PairNeedles[i]);
                this.PairNeedlesUtf16[i] = Needles.Utf16(this.PairNeedles[i]);
            }

            if (this.PairNeedles.Length != 0)
            {
                this.PairMultiUtf8 = new MultiNeedle<byte>(this.PairNeedlesUtf8, false);
                this.PairMultiUtf16 = new MultiNeedle<ushort>(this.PairNeedlesUtf16, false);
            }
        }
    }
}
