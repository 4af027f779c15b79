/*
 * Parses an ECMAScript regular expression pattern into an EcmaRegexNode tree by recursive descent.
 * The constructor turns the pattern into an int array, holding code points in unicode or
 * unicodeSets mode and UTF-16 code units otherwise. Parse first scans that array for capture
 * groups, then walks it from Disjunction through Alternative, Term and the group, escape and class
 * readers, all moving one shared cursor i. Inline modifier groups change the ignoreCase, multiline
 * and dotAll flags for their body only. Named groups are recorded with their disjunction path, so
 * duplicates can be checked, and named references are resolved only after the whole tree is built.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Corvus.Ecma262.RegularExpressions;

internal sealed partial class EcmaRegexParser
{
    /// <summary>
    /// Cap on the nesting depth of groups and of v-mode nested classes; Disjunction and
    /// ClassSetElement raise depth and throw RegexPatternTooLargeException beyond it.
    /// </summary>
    public const int MaxNesting = 200;
    /// <summary>
    /// Ceiling that Number clamps quantifier bounds and decimal escapes to, one below int.MaxValue,
    /// so a long run of digits cannot overflow.
    /// </summary>
    public const int MaxCount = 2147483646;

    /// <summary>
    /// Sets are flat arrays of inclusive low/high pairs; Digit, Word and Space back \d, \w and \s,
    /// and their complements back the upper-case escapes.
    /// </summary>
    private static readonly int[] Digit = [48, 57];
    private static readonly int[] Word = [48, 57, 65, 90, '_', '_', 97, 122];
    /// <summary>
    /// Word plus two more single-code-point pairs; \w and \W use it only when both unicode and
    /// ignoreCase are on.
    /// </summary>
    private static readonly int[] FoldWord = [
        48, 57, 65, 90, '_', '_', 97, 122,
        0x017f, 0x017f, 0x212a, 0x212a,
    ];

    private static readonly int[] Space = [
        '\t', '\r', ' ', ' ', 0xa0, 0xa0, 0x1680, 0x1680, 0x2000, 0x200a, 0x2028, 0x2029,
        0x202f, 0x202f, 0x205f, 0x205f, 0x3000, 0x3000, 0xfeff, 0xfeff,
    ];

    /// <summary>
    /// The set that '.' excludes unless dotAll is on; Complements derives Dot from it.
    /// </summary>
    private static readonly int[] LineTerminators = [0x0a, 0x0a, 0x0d, 0x0d, 0x2028, 0x2029];

    /// <summary>
    /// Complement tables are built once for each alphabet, one over the full code point range and
    /// one over 16-bit code units; the constructor picks one by mode.
    /// </summary>
    private static readonly Complements CodePointComplements = new(EcmaRegexUnicode.Max);
    private static readonly Complements CodeUnitComplements = new(0xffff);

    /// <summary>
    /// The pattern as ints: code points in Unicode mode, so a surrogate pair is one entry, and
    /// UTF-16 code units otherwise. The cursor i indexes this array.
    /// </summary>
    private readonly int[] p;
    /// <summary>
    /// Largest value in the current alphabet, used as the upper bound whenever a set is
    /// complemented.
    /// </summary>
    private readonly int max;
    private readonly Complements complements;
    private readonly EcmaRegexWork work;
    /// <summary>
    /// Maps each group name to records; a record is the group number followed by a copy of the path
    /// at the point the group opened, read by SeparateAlternatives.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int[]>> names = [];
    /// <summary>
    /// Backref nodes from \k&lt;name&gt;, given their group numbers in Parse after the whole
    /// pattern has been read.
    /// </summary>
    private readonly System.Collections.Generic.List<EcmaRegexNode> namedRefs = [];
    private readonly bool unicodeSets;
    private readonly UnicodeTables tables;
    private readonly bool es2020;
    /// <summary>
    /// Cursor into p shared by every reader; error offsets are computed from it.
    /// </summary>
    private int i;
    /// <summary>
    /// Set by ScanGroups when any named group exists; it decides whether \k is a named reference or
    /// a legacy identity escape.
    /// </summary>
    private bool hasNames;
    /// <summary>
    /// Running capture number handed out by Capture in opening-paren order, while GroupCount is the
    /// total ScanGroups found beforehand.
    /// </summary>
    private int groups;
    /// <summary>
    /// path holds pathLength pairs of (disjunction number, current alternative index), one pair per
    /// enclosing Disjunction; disjunctions gives each Disjunction call a fresh number.
    /// </summary>
    private int pathLength;
    private int disjunctions;
    /// <summary>
    /// Starts at -1 so that the outermost Disjunction sits at depth 0.
    /// </summary>
    private int depth = -1;
    private int[] path = new int[16];
    private bool ignoreCase;
    private bool multiline;
    private bool dotAll;
    /// <summary>
    /// Scratch buffer of range pairs for a non-v character class; pairCount counts ints, not pairs.
    /// </summary>
    private int pairCount;
    private int[] pairs = new int[16];
    /// <summary>
    /// Side outputs: atomSet is the set that the last ClassAtom escape stood for, and escapeStrings
    /// holds the strings of a string property read by ClassEscape.
    /// </summary>
    private int[]? atomSet;
    private int[][]? escapeStrings;

    public EcmaRegexParser(
        System.ReadOnlySpan<char> pattern,
        bool unicode,
        bool ignoreCase = false,
        bool multiline = false,
        bool dotAll = false,
        EcmaRegexWork? work = null,
        bool unicodeSets = false,
        RegexEdition edition = RegexEdition.Current,
        RegexUnicodeVersion unicodeVersion = RegexUnicodeVersion.Default)
    {
        // Without a supplied budget the parser charges its own.
        this.work = work ?? new EcmaRegexWork();
        this.tables = UnicodeTables.For(unicodeVersion);
        this.es2020 = edition == RegexEdition.Es2020;
        // unicodeSets implies Unicode mode, so every unicode rule holds, with the v-mode class
        // grammar added on top.
        this.Unicode = unicode || unicodeSets;
        this.unicodeSets = unicodeSets;
        this.ignoreCase = ignoreCase;
        this.multiline = multiline;
        this.dotAll = dotAll;
        this.max = this.Unicode ? EcmaRegexUnicode.Max : 0xffff;
        this.complements = this.Unicode ? CodePointComplements : CodeUnitComplements;

        // Example: "a" followed by a surrogate pair is 3 chars; in Unicode mode it becomes 2
        // entries. A lone surrogate stays one entry, and non-unicode mode copies each char as it
        // is.
        int[] list = new int[pattern.Length];
        int count = 0;
        for (int index = 0; index < pattern.Length; index++)
        {
            char c = pattern[index];
            if (this.Unicode && char.IsHighSurrogate(c) && index + 1 < pattern.Length
                && char.IsLowSurrogate(pattern[index + 1]))
            {
                list[count++] = char.ConvertToUtf32(c, pattern[++index]);
                continue;
            }

            list[count++] = c;
        }

        // The count falls below the pattern length only when pairs were combined, so the array is
        // trimmed only then.
        if (count != list.Length)
        {
            Array.Resize(ref list, count);
        }

        this.p = list;
    }

    public bool Unicode { get; }

    /// <summary>
    /// Set by ScanGroups before parsing begins, so a decimal escape can see groups that open later
    /// in the pattern.
    /// </summary>
    public int GroupCount { get; private set; }

    public bool HasBackreferences { get; private set; }

    /// <summary>
    /// The whole-alphabet set, [0, max].
    /// </summary>
    public int[] Any => this.complements.Any;

    /// <summary>
    /// Filled by Parse with each name and the numbers of all groups that bear it; a name has
    /// several numbers when duplicates sit in separate alternatives.
    /// </summary>
    public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int[]>> GroupNames { get; } = [];

    public EcmaRegexNode Parse()
    {
        // The whole pattern length is charged up front.
        this.work.Spend(this.p.Length);
        // Must run before Disjunction, because AtomEscape reads GroupCount and hasNames while
        // parsing.
        this.ScanGroups();
        EcmaRegexNode result = this.Disjunction();
        // Disjunction stops at ')' or at the end, so anything left over is a stray ')' or some
        // other input it could not consume.
        if (this.i < this.p.Length)
        {
            throw this.Error(this.p[this.i] == ')' ? "Unmatched ')'" : "Unexpected character");
        }

        // Element 0 of each record is the group number; the path part is needed only during
        // parsing.
        foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<int[]>> entry in this.names)
        {
            int[] indices = new int[entry.Value.Count];
            for (int index = 0; index < indices.Length; index++)
            {
                indices[index] = entry.Value[index][0];
            }

            this.GroupNames.Add(new(entry.Key, indices));
        }

        // Named references are resolved only now, because a reference may come before the group it
        // names; a name carried by several groups yields all their numbers.
        foreach (EcmaRegexNode reference in this.namedRefs)
        {
            if (!this.names.TryGetValue(reference.Name!, out System.Collections.Generic.List<int[]>? candidates))
            {
                throw this.Error("Reference to the unknown group name '" + reference.Name + "'");
            }

            int[] indices = new int[candidates.Count];
            for (int index = 0; index < indices.Length; index++)
            {
                indices[index] = candidates[index][0];
            }

            reference.Groups = indices;
        }

        return result;
    }

    private static bool IsDigit(int c) => c is >= '0' and <= '9';

    private static int HexValue(int c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    private static EcmaRegexNode SetNode(int[] set) => new(EcmaRegexNodeKind.Set) { Set = set };

    /// <summary>
    /// Errors report the cursor as a UTF-16 offset into the original pattern.
    /// </summary>
    private RegexParseException Error(string reason) => new(reason, this.Offset(this.i));

    /// <summary>
    /// In Unicode mode each entry above 0xffff stood for two chars. Example: with p holding x, a
    /// supplementary code point and y, index 2 maps to offset 3. Non-unicode entries are already
    /// code units.
    /// </summary>
    private int Offset(int index)
    {
        if (!this.Unicode)
        {
            return index;
        }

        int offset = 0;
        for (int j = 0; j < index && j < this.p.Length; j++)
        {
            offset += this.p[j] > 0xffff ? 2 : 1;
        }

        return offset;
    }

    /// <summary>
    /// Counts groups with a raw-text pass first, because a reference may appear before the group it names.
    /// Character classes are honoured so bracketed parentheses do not count.
    /// </summary>
    private void ScanGroups()
    {
        bool inClass = false;
        for (int j = 0; j < this.p.Length; j++)
        {
            int c = this.p[j];
            // Skipping the escaped entry keeps \( and \[ from counting as a group or opening a
            // class.
            if (c == '\\')
            {
                j++;
                continue;
            }

            if (c == '[')
            {
                inClass = true;
                continue;
            }

            if (c == ']')
            {
                inClass = false;
                continue;
            }

            if (c == '(' && !inClass)
            {
                // "(?" counts only as "(?<" followed by neither '=' nor '!', i.e. a named group;
                // "(?:", lookarounds and modifier groups are not captures.
                if (j + 1 < this.p.Length && this.p[j + 1] == '?')
                {
                    if (j + 3 < this.p.Length && this.p[j + 2] == '<' && this.p[j + 3] != '=' && this.p[j + 3] != '!')
                    {
                        this.GroupCount++;
                        this.hasNames = true;
                    }
                }
                else
                {
                    this.GroupCount++;
                }
            }
        }
    }

    private bool More() => this.i < this.p.Length;

    /// <summary>
    /// Returns -1 at the end, so a comparison with any character fails there.
    /// </summary>
    private int Peek() => this.i < this.p.Length ? this.p[this.i] : -1;

    /// <summary>
    /// Consumes c only when it is the next entry; otherwise i is left unchanged.
    /// </summary>
    private bool Eat(int c)
    {
        if (this.i < this.p.Length && this.p[this.i] == c)
        {
            this.i++;
            return true;
        }

        return false;
    }

    private EcmaRegexNode Disjunction()
    {
        // Called at each nesting level before recursing further.
        DeepStack.Ensure();

        if (++this.depth > MaxNesting)
        {
            throw new RegexPatternTooLargeException("Its groups nest more than " + MaxNesting.ToString(System.Globalization.CultureInfo.InvariantCulture) + " deep.");
        }

        // The buffer grows whenever this level's pair would not fit.
        if (2 * this.pathLength + 2 > this.path.Length)
        {
            Array.Resize(ref this.path, this.path.Length * 2);
        }

        // Registers this disjunction in path with a fresh number and alternative index 0; each '|'
        // raises the index, so groups opened in different branches record different indices.
        int a = this.pathLength++;
        this.path[2 * a] = ++this.disjunctions;
        this.path[(2 * a) + 1] = 0;
        EcmaRegexNode first = this.Alternative();
        EcmaRegexNode result = first;
        // A lone alternative returns its node unchanged; only '|' creates an Alt node.
        if (this.Peek() == '|')
        {
            System.Collections.Generic.List<EcmaRegexNode> branches = [first];
            while (this.Eat('|'))
            {
                this.path[(2 * a) + 1]++;
                branches.Add(this.Alternative());
            }

            result = new(EcmaRegexNodeKind.Alt) { Subs = [.. branches] };
        }

        // Pops this level; pathLength and depth must return to their entry values for the caller's
        // path records and depth checks.
        this.pathLength--;
        this.depth--;
        return result;
    }

    /// <summary>
    /// Collects terms until '|', ')' or the end. No terms gives an Empty node, one term is returned
    /// directly, and more than one makes a Cat.
    /// </summary>
    private EcmaRegexNode Alternative()
    {
        System.Collections.Generic.List<EcmaRegexNode>? terms = null;
        EcmaRegexNode? single = null;
        while (this.More() && this.Peek() != '|' && this.Peek() != ')')
        {
            EcmaRegexNode term = this.Term();
            if (single is null && terms is null)
            {
                single = term;
            }
            else
            {
                // The list is created on the second term and seeded with the first.
                terms ??= [single];
                terms.Add(term);
            }
        }

        if (terms is not null)
        {
            return new(EcmaRegexNodeKind.Cat) { Subs = [.. terms] };
        }

        return single ?? new EcmaRegexNode(EcmaRegexNodeKind.Empty);
    }

    /// <summary>
    /// Under ignoreCase the code point is replaced by its fold closure from the tables; a closure
    /// that is just [c, c] keeps the cheaper Char node.
    /// </summary>
    private EcmaRegexNode CharNode(int c)
    {
        if (this.ignoreCase)
        {
            int[] set = this.tables.FoldClosure([c, c], this.Unicode);
            if (set.Length != 2 || set[0] != set[1])
            {
                return SetNode(set);
            }
        }

        return new EcmaRegexNode(EcmaRegexNodeKind.Char) { CodePoint = c };
    }

    /// <summary>
    /// Folds a whole set when ignoreCase is on and returns it unchanged otherwise.
    /// </summary>
    private int[] Folded(int[] set) => this.ignoreCase ? this.tables.FoldClosure(set, this.Unicode) : set;

    private EcmaRegexNode Term()
    {
        // One unit of work per term.
        this.work.Spend(1);
        int c = this.Peek();
        // start lets a misplaced quantifier be reported at the atom it follows.
        int start = this.i;
        bool repeatable = true;
        EcmaRegexNode atom;
        switch (c)
        {
                case '^':
                    this.i++;
                    // Without multiline, ^ and $ anchor only at the start and end of the input;
                    // anchors can never take a quantifier.
                    atom = new(this.multiline ? EcmaRegexNodeKind.LineStart : EcmaRegexNodeKind.Bol);
                    repeatable = false;
                    break;
                case '$':
                    this.i++;
                    atom = new(this.multiline ? EcmaRegexNodeKind.LineEnd : EcmaRegexNodeKind.Eol);
                    repeatable = false;
                    break;
                case '(':
                    atom = this.GroupOrLook();
                    // Groups are repeatable. A lookahead is repeatable only in non-unicode mode,
                    // following Annex B, and a lookbehind never is. Example: "(?=a)*" parses
                    // without u and throws with it; "(?<=a)*" always throws.
                    repeatable = atom.Kind != EcmaRegexNodeKind.Look || (!this.Unicode && !atom.Behind);
                    break;
                case '.':
                    this.i++;
                    // Dot covers everything except line terminators; dotAll widens it to the whole
                    // range.
                    atom = SetNode(this.dotAll ? this.Any : this.complements.Dot);
                    break;
                case '[':
                    atom = this.CharacterClass();
                    break;
                case '\\':
                    atom = this.AtomEscape();
                    // \b and \B are assertions and cannot be quantified; other escapes can.
                    repeatable = atom.Kind != EcmaRegexNodeKind.WordBoundary && atom.Kind != EcmaRegexNodeKind.NotWordBoundary;
                    break;
                case '*':
                case '+':
                case '?':
                    throw this.Error("Nothing to repeat");
                // In Unicode mode any '{' that starts a term is an error. Without it, "{2}" at
                // term start is "Nothing to repeat", while "{x" becomes a literal brace through
                // the next case.
                case '{' when this.Unicode || this.LooksLikeQuantifier():
                    throw this.Error(this.Unicode ? "Lone quantifier bracket" : "Nothing to repeat");
                case '{':
                    this.i++;
                    atom = this.CharNode('{');
                    break;
                // Unicode mode also rejects a bare '}' or ']'; otherwise they fall to the default
                // case as literals.
                case '}' when this.Unicode:
                case ']' when this.Unicode:
                    throw this.Error("Lone quantifier bracket");
                default:
                    this.i++;
                    atom = this.CharNode(c);
                    break;
        }

        // Quantifier returns null when none follows, and i is left unchanged in that case.
        EcmaRegexNode? quant = this.Quantifier();
        if (quant is null)
        {
            return atom;
        }

        // Rewinding to start makes the error offset point at the atom that cannot be repeated.
        if (!repeatable)
        {
            this.i = start;
            throw this.Error("Nothing to repeat");
        }

        // The quantifier node wraps the atom as its only child.
        quant.Subs = [atom];
        return quant;
    }

    /// <summary>Whether <c>{</c> begins a <c>{n,m}</c> quantifier, which Annex B treats as a literal brace otherwise.</summary>
    private bool LooksLikeQuantifier()
    {
        // Examples: "{2}", "{2,}" and "{2,5}" give true; "{,3}", "{2" and "{2,x}" give false. It
        // only looks ahead and does not move i.
        int j = this.i + 1;
        int start = j;
        while (j < this.p.Length && IsDigit(this.p[j]))
        {
            j++;
        }

        // At least one digit is needed before the '}' or ','.
        if (j == start || j >= this.p.Length)
        {
            return false;
        }

        if (this.p[j] == '}')
        {
            return true;
        }

        if (this.p[j] != ',')
        {
            return false;
        }

        j++;
        while (j < this.p.Length && IsDigit(this.p[j]))
        {
            j++;
        }

        return j < this.p.Length && this.p[j] == '}';
    }

    /// <summary>
    /// Reads one or more digits at i as a decimal number clamped at MaxCount, and throws when no
    /// digit is there.
    /// </summary>
    private int Number()
    {
        int start = this.i;
        long result = 0;
        while (this.i < this.p.Length && IsDigit(this.p[this.i]))
        {
            // Clamping at every step keeps the long in bounds: "99999999999" yields MaxCount.
            result = System.Math.Min((result * 10) + (this.p[this.i] - '0'), MaxCount);
            this.i++;
        }

        if (start == this.i)
        {
            throw this.Error("Expected a number");
        }

        return (int)result;
    }

    /// <summary>
    /// Compares two runs of decimal digits by value, however many digits they have. With leading
    /// zeros stripped, the longer run is the larger number; runs of one length compare digit by
    /// digit. The validator shares it for its UTF-16 and UTF-8 patterns.
    /// </summary>
    internal static int CompareDigits<T>(ReadOnlySpan<T> a, ReadOnlySpan<T> b)
        where T : System.Numerics.IBinaryInteger<T>
    {
        T zero = T.CreateTruncating('0');
        int aFirst = a.IndexOfAnyExcept(zero);
        int bFirst = b.IndexOfAnyExcept(zero);
        // A run made only of zeros becomes empty, which stands for the value zero. Example: "007"
        // against "10" strips to "7" and "10", so the shorter run is the smaller.
        a = aFirst < 0 ? default : a[aFirst..];
        b = bFirst < 0 ? default : b[bFirst..];
        return a.Length != b.Length ? a.Length.CompareTo(b.Length) : a.SequenceCompareTo(b);
    }

    /// <summary>
    /// Reads *, +, ?, {n}, {n,} or {n,m}, each optionally followed by a lazy '?'.
    /// </summary>
    private EcmaRegexNode? Quantifier()
    {
        int c = this.Peek();
        EcmaRegexNode quant = new(EcmaRegexNodeKind.Repeat);
        if (c == '*')
        {
            this.i++;
            quant.Max = EcmaRegexNode.Unbounded;
        }
        else if (c == '+')
        {
            this.i++;
            quant.Min = 1;
            quant.Max = EcmaRegexNode.Unbounded;
        }
        else if (c == '?')
        {
            this.i++;
            quant.Max = 1;
        }
        else if (c == '{' && this.LooksLikeQuantifier())
        {
            this.i++;
            // numStart and numEnd keep the digit text of n, since the clamped values alone cannot
            // order two huge bounds.
            int numStart = this.i;
            quant.Min = this.Number();
            int numEnd = this.i;
            quant.Max = quant.Min;
            bool disordered = false;
            if (this.Eat(','))
            {
                if (this.Peek() == '}')
                {
                    quant.Max = EcmaRegexNode.Unbounded;
                }
                else
                {
                    int maxStart = this.i;
                    quant.Max = this.Number();
                    // Comparing digit text rather than values catches "{99999999999,99999999998}",
                    // where both bounds clamp to MaxCount but the maximum is smaller.
                    disordered = CompareDigits(this.p.AsSpan(maxStart, this.i - maxStart), this.p.AsSpan(numStart, numEnd - numStart)) < 0;
                }
            }

            if (!this.Eat('}'))
            {
                throw this.Error("Incomplete quantifier");
            }

            if (disordered)
            {
                throw this.Error("Numbers out of order in {} quantifier");
            }
        }
        else
        {
            return null;
        }

        // A trailing '?' makes any of these quantifiers lazy.
        quant.Lazy = this.Eat('?');
        return quant;
    }

    /// <summary>
    /// Entered at '('. A plain group captures; after "(?" the checks run in order: ':', inline
    /// modifiers, '=' or '!', then '&lt;' for a lookbehind or a named group.
    /// </summary>
    private EcmaRegexNode GroupOrLook()
    {
        this.i++;
        if (!this.Eat('?'))
        {
            return this.Capture(null);
        }

        if (this.Eat(':'))
        {
            // A non-capturing group; Close then requires the matching ')'.
            EcmaRegexNode group = new(EcmaRegexNodeKind.Group) { Subs = [this.Disjunction()] };
            this.Close();
            return group;
        }

        // Inline modifiers (`(?i:...)`, `(?i-m:...)`) are ES2024; the 2020 edition has no such
        // syntax, so `(?i` falls through to the invalid-group error.
        if (!this.es2020 && this.Peek() is 'i' or 'm' or 's' or '-')
        {
            return this.ModifierGroup();
        }

        if (this.Eat('=') || this.Eat('!'))
        {
            // The character just eaten decides whether the lookahead is negative.
            EcmaRegexNode look = new(EcmaRegexNodeKind.Look) { Negative = this.p[this.i - 1] == '!' };
            look.Subs = [this.Disjunction()];
            this.Close();
            return look;
        }

        if (this.Eat('<'))
        {
            if (this.Eat('=') || this.Eat('!'))
            {
                EcmaRegexNode look = new(EcmaRegexNodeKind.Look) { Behind = true, Negative = this.p[this.i - 1] == '!' };
                look.Subs = [this.Disjunction()];
                this.Close();
                return look;
            }

            // A '<' not followed by '=' or '!' starts a group name, which ends at '>'.
            string name = this.GroupName();
            if (this.names.TryGetValue(name, out System.Collections.Generic.List<int[]>? existing))
            {
                // The 2020 edition allows no duplicate group names at all.
                if (this.es2020)
                {
                    throw this.Error("Duplicate group name '" + name + "'");
                }

                // Charges for the comparisons below: each earlier record is checked over at most
                // pathLength + 1 levels.
                this.work.Spend((long)existing.Count * (this.pathLength + 1));
                foreach (int[] previous in existing)
                {
                    // Every earlier group with this name must lie in a different alternative of
                    // some shared disjunction, or the duplicate is rejected.
                    if (!this.SeparateAlternatives(previous))
                    {
                        throw this.Error("Duplicate group name '" + name + "'");
                    }
                }
            }

            return this.Capture(name);
        }

        throw this.Error("Invalid group");
    }

    // Two capture groups may share a name only when they lie in different alternatives of a common
    // disjunction: the path holds, for each enclosing disjunction, its number followed by the index
    // of the current alternative, and a record holds the group number followed by its path.
    private bool SeparateAlternatives(int[] other)
    {
        // Walks the levels from the outside in, for as long as the record and the current path
        // name the same disjunction; the first level where the alternative indices differ proves
        // separation. Example: in "(?<a>x)|(?<a>y)" the first record is [1, 1, 0] and the current
        // path is [1, 1], so level 0 differs and the result is true. In "(?<a>x)(?<a>y)" both
        // groups sit in alternative 0, so it returns false.
        for (int j = 0; 2 * j + 2 < other.Length && j < this.pathLength && other[2 * j + 1] == this.path[2 * j]; j++)
        {
            if (other[(2 * j) + 2] != this.path[(2 * j) + 1])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses "(?flags-flags:" after "(?", sets ignoreCase, multiline and dotAll for the body only,
    /// and restores them after ')'. Example: "(?i-m:" turns ignoreCase on and multiline off.
    /// </summary>
    private EcmaRegexNode ModifierGroup()
    {
        bool savedIgnoreCase = this.ignoreCase;
        bool savedMultiline = this.multiline;
        bool savedDotAll = this.dotAll;
        int modifiers = 0;
        bool subtracting = false;
        while (!this.Eat(':'))
        {
            // Peek gives -1 at the end, which maps to flag 0 and throws rather than looping.
            int modifier = this.Peek();
            if (modifier == '-')
            {
                // Only one '-' is allowed.
                if (subtracting)
                {
                    throw this.Error("Invalid group modifiers");
                }

                this.i++;
                subtracting = true;
                continue;
            }

            // One bit per flag, so a letter repeated on either side of '-' is caught: "(?i-i:"
            // throws.
            int flag = modifier switch
            {
                'i' => 1,
                'm' => 2,
                's' => 4,
                _ => 0,
            };
            if (flag == 0)
            {
                throw this.Error("Invalid group modifiers");
            }

            if ((modifiers & flag) != 0)
            {
                throw this.Error("Repeated group modifier");
            }

            this.i++;
            modifiers |= flag;
            if (flag == 1)
            {
                this.ignoreCase = !subtracting;
            }
            else if (flag == 2)
            {
                this.multiline = !subtracting;
            }
            else
            {
                this.dotAll = !subtracting;
            }
        }

        // "(?-:" names no flag; stepping back points the error at the ':'.
        if (modifiers == 0)
        {
            this.i--;
            throw this.Error("Invalid group modifiers");
        }

        EcmaRegexNode group = new(EcmaRegexNodeKind.Group) { Subs = [this.Disjunction()] };
        this.Close();
        // The flags are restored only after the body and its ')' have been read, so every term
        // inside the group saw the modified flags.
        this.ignoreCase = savedIgnoreCase;
        this.multiline = savedMultiline;
        this.dotAll = savedDotAll;
        return group;
    }

    /// <summary>
    /// Numbers the group in opening order, which matches the count from ScanGroups, records any
    /// name with the current path, then parses the body.
    /// </summary>
    private EcmaRegexNode Capture(string? name)
    {
        EcmaRegexNode group = new(EcmaRegexNodeKind.Group) { Group = ++this.groups };
        if (name is not null)
        {
            this.work.Spend(this.pathLength);
            // The record is taken before the body's Disjunction pushes its own level, so it holds
            // only the enclosing levels.
            int[] record = new int[1 + (2 * this.pathLength)];
            record[0] = group.Group;
            Array.Copy(this.path, 0, record, 1, 2 * this.pathLength);
            if (!this.names.TryGetValue(name, out System.Collections.Generic.List<int[]>? candidates))
            {
                this.names[name] = candidates = [];
            }

            candidates.Add(record);
        }

        group.Subs = [this.Disjunction()];
        this.Close();
        return group;
    }

    private void Close()
    {
        if (!this.Eat(')'))
        {
            throw this.Error("Unterminated group");
        }
    }

    private string GroupName()
    {
        StringBuilder sb = new();
        while (!this.Eat('>'))
        {
            if (!this.More())
            {
                throw this.Error("Invalid group name");
            }

            int c = this.p[this.i++];
            if (c == '\\')
            {
                if (!this.Eat('u'))
                {
                    throw this.Error("Invalid group name");
                }

                c = this.UnicodeEscape(true, true);
                if (c < 0)
                {
                    throw this.Error("Invalid group name");
                }
            }
            else if (!this.Unicode && c is >= 0xd800 and <= 0xdbff && this.More() && this.p[this.i] is >= 0xdc00 and <= 0xdfff)
            {
                c = char.ConvertToUtf32((char)c, (char)this.p[this.i++]);
            }

            // sb is empty only before the first code point, so the name-start test applies to that
            // code point alone.
            if (sb.Length == 0 ? !this.tables.IsNameStart(c) : !this.tables.IsNamePart(c))
            {
                throw this.Error("Invalid group name");
            }

            if (c > 0xffff)
            {
                sb.Append(char.ConvertFromUtf32(c));
            }
            else
            {
                sb.Append((char)c);
            }
        }

        // "<>" gives an empty name, which is rejected.
        if (sb.Length == 0)
        {
            throw this.Error("Invalid group name");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads an escape outside a class, trying in turn the assertions \b and \B, named and numbered
    /// backreferences, class escapes and finally single-character escapes.
    /// </summary>
    private EcmaRegexNode AtomEscape()
    {
        this.i++;
        if (!this.More())
        {
            throw this.Error("\\ at end of pattern");
        }

        int c = this.Peek();
        if (c is 'b' or 'B')
        {
            this.i++;
            // Under both unicode and ignoreCase the boundary is marked Fold, the same condition
            // that makes \w use FoldWord.
            return new EcmaRegexNode(c == 'b' ? EcmaRegexNodeKind.WordBoundary : EcmaRegexNodeKind.NotWordBoundary)
            {
                Fold = this.Unicode && this.ignoreCase,
            };
        }

        if (c == 'k')
        {
            this.i++;

            // Legacy, a non-unicode expression may omit every group name, in which case \k is the identity escape.
            if (!this.Unicode && !this.hasNames)
            {
                return this.CharNode('k');
            }

            if (!this.Eat('<'))
            {
                throw this.Error("Invalid named reference");
            }

            EcmaRegexNode named = new(EcmaRegexNodeKind.Backref) { Name = this.GroupName(), Fold = this.ignoreCase, FoldVersion = this.tables.Version };
            this.namedRefs.Add(named);
            this.HasBackreferences = true;
            return named;
        }

        // Example: with three groups "\2" is a backreference. "\12" reads 12, which is too large,
        // so without unicode it becomes octal code 10. "\8" with no groups reads as a literal '8'.
        if (c is >= '1' and <= '9')
        {
            int mark = this.i;
            int number = this.Number();
            // GroupCount covers the whole pattern, so a backreference may come before its group.
            if (number <= this.GroupCount)
            {
                this.HasBackreferences = true;
                return new EcmaRegexNode(EcmaRegexNodeKind.Backref) { Groups = [number], Fold = this.ignoreCase, FoldVersion = this.tables.Version };
            }

            if (this.Unicode)
            {
                // Rewinding points the error at the digits.
                this.i = mark;
                throw this.Error("Reference to a group that does not exist");
            }

            // Legacy Annex B: an unmatched decimal escape is the LegacyOctalEscapeSequence the number reads as.
            this.i = mark;
            return this.CharNode(this.LegacyOctal());
        }

        int[]? set = this.ClassEscape(c);
        if (set is not null)
        {
            // A string property, shown by escapeStrings being set, needs an alternation node for
            // its strings; a plain set becomes a Set node, folded under ignoreCase.
            return this.escapeStrings is null
                ? SetNode(this.Folded(set))
                : this.ClassNode(this.StringsValue(this.Folded(set), this.escapeStrings), negated: false);
        }

        // Anything else is a one-character escape; CharacterEscape throws on escapes that unicode
        // mode forbids.
        return this.CharNode(this.CharacterEscape(inClass: false));
    }

    /// <summary>Annex B legacy octal: up to three octal digits with a value of 255 or below.</summary>
    private int LegacyOctal()
    {
        int value = 0;
        int digits = 0;
        // Example: "400" reads 4 and then 32; a third digit would give 256, so reading stops at 32
        // and the "0" stays as a literal.
        while (digits < 3 && this.More() && this.Peek() is >= '0' and <= '7' && (value * 8) + (this.Peek() - '0') <= 0xff)
        {
            value = (value * 8) + (this.Peek() - '0');
            this.i++;
            digits++;
        }

        // When no octal digit is read, as with '8' or '9', that character itself is consumed and
        // returned.
        return digits == 0 ? this.p[this.i++] : value;
    }

    private int[]? ClassEscape(int c)
    {
        // Cleared on every call, so escapeStrings only ever describes the escape just read.
        this.escapeStrings = null;
        bool fold = this.Unicode && this.ignoreCase;
        switch (c)
        {
            case 'd':
                this.i++;
                return Digit;
            case 'D':
                this.i++;
                // The upper-case escapes return the precomputed complements for the current
                // alphabet.
                return this.complements.NotDigit;
            case 'w':
                this.i++;
                return fold ? FoldWord : Word;
            case 'W':
                this.i++;
                return fold ? this.complements.NotFoldWord : this.complements.NotWord;
            case 's':
                this.i++;
                return Space;
            case 'S':
                this.i++;
                return this.complements.NotSpace;
            case 'p' or 'P':
                // Without unicode, \p is not a class escape; returning null leaves 'p' for
                // CharacterEscape, which treats it as an identity escape.
                if (!this.Unicode)
                {
                    return null;
                }

                this.i++;
                if (!this.Eat('{'))
                {
                    throw this.Error("Invalid property name");
                }

                int nameStart = this.i;
                while (this.More() && this.Peek() != '}')
                {
                    this.i++;
                }

                char[] propertyName = new char[this.i - nameStart];
                for (int k = 0; k < propertyName.Length; k++)
                {
                    // A code point above 0xffff cannot fit in a char, so it becomes 0xffff in the
                    // name passed to the lookups.
                    propertyName[k] = this.p[nameStart + k] <= 0xffff ? (char)this.p[nameStart + k] : (char)0xffff;
                }

                if (!this.Eat('}'))
                {
                    throw this.Error("Invalid property name");
                }

                // In the 2020 edition, only names that Es2020Properties has are looked up; any
                // other name counts as unknown.
                int[]? property = this.es2020 && !Es2020Properties.Has(propertyName) ? null : this.tables.Property(propertyName, out _);
                this.work.Spend(8);
                // A string property is tried only in unicodeSets mode and only when no ordinary
                // property matched. Its single-code-point members come back as the set, and its
                // strings go into escapeStrings.
                if (property is null && this.unicodeSets && this.tables.StringProperty(propertyName, out int[]? single, out int[][]? strings))
                {
                    // \P applied to a property of strings is rejected.
                    if (c == 'P')
                    {
                        this.i = nameStart;
                        throw this.Error("Invalid property name");
                    }

                    this.escapeStrings = strings;
                    return single!;
                }

                if (property is null)
                {
                    // Rewinding points the error at the property name.
                    this.i = nameStart;
                    throw this.Error("Invalid property name");
                }

                // \P complements the property; in unicodeSets mode the set is folded before it is
                // complemented.
                return c == 'P' ? EcmaRegexUnicode.Complement(this.unicodeSets ? this.Folded(property) : property, this.max) : property;
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads exactly <paramref name="digits"/> hex digits, returning -1 without moving on a malformed escape
    /// so Annex B's non-unicode <c>\x</c> and <c>\u</c> rules can take over.
    /// </summary>
    private int Hex(int digits)
    {
        // Too few entries left also counts as malformed.
        if (this.i + digits > this.p.Length)
        {
            return -1;
        }

        int result = 0;
        for (int j = 0; j < digits; j++)
        {
            int v = HexValue(this.p[this.i + j]);
            if (v < 0)
            {
                return -1;
            }

            result = (result * 16) + v;
        }

        // i advances only once every digit has been checked.
        this.i += digits;
        return result;
    }

    /// <summary>
    /// Reads one escape that yields a single code unit (after the backslash), applying the Annex B
    /// identity and legacy rules for a non-unicode expression. <c>\b</c> is handled by the caller.
    /// </summary>
    private int CharacterEscape(bool inClass)
    {
        // Takes the character after the backslash, leaving i just past it.
        int c = this.p[this.i++];
        switch (c)
        {
            case 'f':
                return '\f';
            case 'n':
                return '\n';
            case 'r':
                return '\r';
            case 't':
                return '\t';
            case 'v':
                return '\v';
            case 'c':
            {
                int control = this.Peek();
                if (control is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
                {
                    this.i++;
                    // Example: "\cJ" gives 74 % 32 = 10.
                    return control % 32;
                }

                // Annex B \c without a control letter is a literal backslash (LegacyControlEscapeSequence);
                // inside a character class a digit or underscore is also consumed, taken modulo 32.
                if (!this.Unicode && inClass && (IsDigit(control) || control == '_'))
                {
                    this.i++;
                    return control % 32;
                }

                if (this.Unicode)
                {
                    throw this.Error("Invalid control escape");
                }

                // Stepping back leaves 'c' to be read next as a literal, so "\c" becomes a
                // backslash followed by 'c'.
                this.i--;
                return '\\';
            }

            case '0':
                // "\0" not followed by a digit is the NUL character in both modes.
                if (this.More() && IsDigit(this.Peek()))
                {
                    // A unicode expression has no legacy octal escapes.
                    if (this.Unicode)
                    {
                        throw this.Error("Invalid decimal escape");
                    }

                    // Backs up onto the '0' so that LegacyOctal reads it as the first octal digit:
                    // "\012" gives 10.
                    this.i--;
                    return this.LegacyOctal();
                }

                return 0;
            case 'x':
            {
                int hex = this.Hex(2);
                if (hex < 0)
                {
                    if (this.Unicode)
                    {
                        throw this.Error("Invalid \\x escape");
                    }

                    // Hex did not move i on failure, so the characters after 'x' remain as
                    // literals: "\xg" gives 'x' and then 'g'.
                    return 'x';
                }

                return hex;
            }

            case 'u':
            {
                int code = this.UnicodeEscape(this.Unicode, this.Unicode);
                if (code < 0)
                {
                    if (this.Unicode)
                    {
                        throw this.Error("Invalid \\u escape");
                    }

                    return 'u';
                }

                return code;
            }

            default:
            {
                if (!this.Unicode && inClass && c is >= '1' and <= '9')
                {
                    // Backtrack onto the digit itself: LegacyOctal consumes it as part of the octal number.
                    this.i--;
                    return this.LegacyOctal();
                }

                // In unicode mode the only identity escapes are syntax characters and '/', plus
                // '-' inside a class; any other escaped character throws.
                bool invalid = this.Unicode && (c >= 0x80 || "^$\\.*+?()[]{}|/".IndexOf((char)c) < 0) &&
                    (!inClass || c != '-');
                // Inside a class, \k is an error once any group name exists, even without unicode.
                if (invalid || (c == 'k' && this.hasNames))
                {
                    // Steps back so that the error offset points at the escaped character.
                    this.i--;
                    throw this.Error("Invalid escape");
                }

                return c;
            }
        }
    }

    /// <summary>
    /// Reads the part after <c>\u</c>; with <paramref name="pairs"/> a high surrogate followed by a
    /// <c>\u</c> low surrogate escape becomes one code point. Returns -1 without moving on a malformed escape.
    /// </summary>
    private int UnicodeEscape(bool braces, bool pairs)
    {
        int save = this.i;
        if (braces && this.Eat('{'))
        {
            int v = 0;
            int digits = 0;
            while (this.More() && HexValue(this.Peek()) >= 0)
            {
                if (v <= EcmaRegexUnicode.Max)
                {
                    v = (v * 16) + HexValue(this.Peek());
                }

                this.i++;
                digits++;
            }

            // An empty brace, a missing '}' or a value past Max puts i back just after the 'u'.
            if (digits == 0 || !this.Eat('}') || v > EcmaRegexUnicode.Max)
            {
                this.i = save;
                return -1;
            }

            return v;
        }

        int cu = this.Hex(4);
        if (cu < 0)
        {
            return -1;
        }

        if (pairs && cu is >= 0xd800 and <= 0xdbff && this.i + 6 <= this.p.Length
            && this.p[this.i] == '\\' && this.p[this.i + 1] == 'u')
        {
            int mark = this.i;
            this.i += 2;
            int low = this.Hex(4);
            if (low is >= 0xdc00 and <= 0xdfff)
            {
                return char.ConvertToUtf32((char)cu, (char)low);
            }

            // If the second escape is not a low surrogate, i goes back to before its backslash and
            // the high surrogate stands alone.
            this.i = mark;
        }

        return cu;
    }

    /// <summary>
    /// Appends an inclusive range to pairs, doubling the buffer when it is full.
    /// </summary>
    private void AddPair(int lo, int hi)
    {
        if (this.pairCount + 2 > this.pairs.Length)
        {
            Array.Resize(ref this.pairs, this.pairs.Length * 2);
        }

        this.pairs[this.pairCount++] = lo;
        this.pairs[this.pairCount++] = hi;
    }

    /// <summary>
    /// Adds a single character as [c, c], or else every range of a class-escape set.
    /// </summary>
    private void AddClassAtom(int c, int[]? set)
    {
        this.work.Spend(1 + ((set is null ? 0 : set.Length) / 32)); // A set atom adds its whole table.
        if (set is null)
        {
            this.AddPair(c, c);
            return;
        }

        for (int k = 0; k < set.Length; k += 2)
        {
            this.AddPair(set[k], set[k + 1]);
        }
    }

    /// <summary>
    /// Parses a non-v class by collecting ranges into pairs, then normalising them with SetOf,
    /// folding, and complementing when the class is negated. unicodeSets classes use the v-mode
    /// grammar instead.
    /// </summary>
    private EcmaRegexNode CharacterClass()
    {
        if (this.unicodeSets)
        {
            return this.ClassSetExpression();
        }

        this.i++;
        bool negated = this.Eat('^');
        // pairs is reused by every class, so its count is reset here.
        this.pairCount = 0;
        while (true)
        {
            if (!this.More())
            {
                throw this.Error("Unterminated character class");
            }

            if (this.Eat(']'))
            {
                break;
            }

            int c = this.ClassAtom();
            int[]? cSet = this.atomSet;
            // A '-' right before ']' is literal, so "[a-]" adds 'a' here and then '-' as its own
            // atom on the next pass.
            if (this.Peek() == '-' && this.i + 1 < this.p.Length && this.p[this.i + 1] != ']')
            {
                int rangeMark = this.i;
                this.i++;
                int hi = this.ClassAtom();
                int[]? hiSet = this.atomSet;
                // Example: without unicode, "[\d-z]" adds the digit set, '-' and 'z' as three
                // separate members.
                if (cSet is not null || hiSet is not null)
                {
                    // Unicode forbids a class escape as a range endpoint; Annex B keeps the hyphen literal.
                    if (this.Unicode)
                    {
                        this.i = rangeMark;
                        throw this.Error("Invalid character class range");
                    }

                    this.AddClassAtom(c, cSet);
                    this.AddPair('-', '-');
                    this.AddClassAtom(hi, hiSet);
                    continue;
                }

                // Endpoints are compared as code points before any folding: "[z-a]" throws.
                if (hi < c)
                {
                    this.i = rangeMark;
                    throw this.Error("Range out of order in character class");
                }

                this.AddPair(c, hi);
            }
            else
            {
                this.AddClassAtom(c, cSet);
            }
        }

        this.work.Spend(1 + (this.pairCount / 32));
        int[] set = EcmaRegexUnicode.SetOf(this.pairs, this.pairCount);
        // Folding comes before complementing, so a negated ignoreCase class excludes every case
        // form of its members.
        int[] folded = this.Folded(set);
        return SetNode(negated ? EcmaRegexUnicode.Complement(folded, this.max) : folded);
    }

    /// <summary>
    /// Parses a v-mode class; a leading '^' is allowed only when the contents cannot contain
    /// strings.
    /// </summary>
    private EcmaRegexNode ClassSetExpression()
    {
        this.i++;
        bool negated = this.Eat('^');
        ClassSetValue value = this.ClassSetContents();
        if (!this.Eat(']'))
        {
            throw this.Error("Unterminated character class");
        }

        // Example: "[^\q{ab}]" throws.
        if (negated && value.MayContainStrings)
        {
            throw this.Error("Negated character class may contain strings");
        }

        return this.ClassNode(value, negated);
    }

    /// <summary>
    /// Reads a class body either as a union of elements or as a chain of a single operator,
    /// &amp;&amp; or --, never a mix. "[]" yields an empty set. Example: "[\w--\d]" subtracts,
    /// while "[ab&amp;&amp;b]" throws because the union of a and b is followed by &amp;&amp;.
    /// </summary>
    private ClassSetValue ClassSetContents()
    {
        if (this.Peek() == ']')
        {
            return new ClassSetValue([], [], false);
        }

        ClassSetValue current = this.ClassSetElement(out bool previousWasRange);
        int op = this.SetOperator();
        if (op == 0)
        {
            while (this.More() && this.Peek() != ']')
            {
                if (this.SetOperator() != 0)
                {
                    throw this.Error("Invalid set operation in character class");
                }

                current = Union(current, this.ClassSetElement(out bool ignored));
            }

            return current;
        }

        // A range cannot be an operand: "[a-z&&b]" throws.
        if (previousWasRange)
        {
            throw this.Error("Invalid set operation in character class");
        }

        while (this.SetOperator() == op)
        {
            // Skips the two-character operator.
            this.i += 2;
            if (this.Peek() == ']' || !this.More())
            {
                throw this.Error("Invalid set operation in character class");
            }

            ClassSetValue operand = this.ClassSetElement(out bool operandIsRange);
            if (operandIsRange)
            {
                throw this.Error("Invalid set operation in character class");
            }

            current = op == '&' ? Intersect(current, operand) : this.Subtract(current, operand);
        }

        // Only ']' may follow the chain, so "[a&&b--c]" and "[a&&bc]" both throw.
        if (this.Peek() != ']')
        {
            throw this.Error("Invalid set operation in character class");
        }

        return current;
    }

    /// <summary>
    /// Returns '&amp;' or '-' when the next two entries are that character doubled, and 0
    /// otherwise; i does not move.
    /// </summary>
    private int SetOperator()
    {
        if (this.i + 1 < this.p.Length && this.p[this.i] == this.p[this.i + 1] && (this.p[this.i] == '&' || this.p[this.i] == '-'))
        {
            return this.p[this.i];
        }

        return 0;
    }

    private ClassSetValue ClassSetElement(out bool range)
    {
        range = false;
        int c = this.Peek();
        if (c == '[')
        {
            // Nested classes count toward the same depth limit as groups.
            DeepStack.Ensure();
            if (++this.depth > MaxNesting)
            {
                throw new RegexPatternTooLargeException("Its groups and classes nest more than " + MaxNesting.ToString(System.Globalization.CultureInfo.InvariantCulture) + " deep.");
            }

            int start = this.i;
            this.i++;
            bool negated = this.Eat('^');
            ClassSetValue nested = this.ClassSetContents();
            if (!this.Eat(']'))
            {
                throw this.Error("Unterminated character class");
            }

            this.depth--;
            if (negated)
            {
                if (nested.MayContainStrings)
                {
                    this.i = start;
                    throw this.Error("Negated character class may contain strings");
                }

                // A negated nested class is complemented over the current alphabet.
                return new ClassSetValue(EcmaRegexUnicode.Complement(nested.Set, this.max), [], false);
            }

            return nested;
        }

        if (c == '\\')
        {
            if (this.i + 1 >= this.p.Length)
            {
                throw this.Error("\\ at end of pattern");
            }

            // Escapes are examined here before ClassSetCharacter, so \q and the class escapes can
            // yield sets.
            int e = this.p[this.i + 1];
            if (e == 'q')
            {
                this.i += 2;
                return this.ClassStringDisjunction();
            }

            this.i++;
            int[]? classEscape = this.ClassEscape(e);
            if (classEscape is not null)
            {
                if (this.escapeStrings is not null)
                {
                    return this.StringsValue(this.Folded(classEscape), this.escapeStrings);
                }

                // The complement escapes are returned unfolded, while the positive ones are folded
                // here.
                return new ClassSetValue(e == 'D' || e == 'P' || e == 'S' || e == 'W'
                    ? classEscape
                    : this.Folded(classEscape), [], false);
            }

            // Not a class escape, so step back onto the backslash for ClassSetCharacter.
            this.i--;
        }

        int code = this.ClassSetCharacter();
        // A single '-' that is not part of "--" makes a range. Example: "[a-z]" gives [a, z],
        // folded under ignoreCase.
        if (this.Peek() == '-' && this.SetOperator() == 0)
        {
            int mark = this.i;
            this.i++;
            // A range endpoint must be a character: ']', a nested class or a class escape after
            // the '-' is rejected.
            if (this.Peek() == ']' || this.Peek() == '[' || this.Peek() == '\\' && this.i + 1 < this.p.Length && "qdDwWsSpP".IndexOf((char)this.p[this.i + 1]) >= 0 && this.p[this.i + 1] < 0x80)
            {
                this.i = mark;
                throw this.Error("Invalid character class range");
            }

            int end = this.ClassSetCharacter();
            if (end < code)
            {
                this.i = mark;
                throw this.Error("Range out of order in character class");
            }

            // range tells ClassSetContents that this element may not be an operand.
            range = true;
            return new ClassSetValue(this.Folded([code, end]), [], false);
        }

        return new ClassSetValue(this.Folded([code, code]), [], false);
    }

    /// <summary>
    /// Reads one code point in v-mode: \b is backspace (8), the reserved punctuators may be
    /// escaped, and other escapes go to CharacterEscape.
    /// </summary>
    private int ClassSetCharacter()
    {
        if (!this.More())
        {
            throw this.Error("Unterminated character class");
        }

        int c = this.p[this.i];
        if (c == '\\')
        {
            if (this.i + 1 >= this.p.Length)
            {
                throw this.Error("\\ at end of pattern");
            }

            int e = this.p[this.i + 1];
            if (e == 'b')
            {
                this.i += 2;
                return 8;
            }

            if (e < 0x80 && "&-!#%,:;<=>@`~".IndexOf((char)e) >= 0)
            {
                this.i += 2;
                return e;
            }

            this.i++;
            return this.CharacterEscape(inClass: true);
        }

        // Syntax characters must be escaped inside a v-mode class.
        if (c < 0x80 && "()[]{}/-\\|".IndexOf((char)c) >= 0)
        {
            throw this.Error("Invalid character in character class");
        }

        // A doubled punctuator from this list, such as "!!", is rejected as a set operation.
        if (this.i + 1 < this.p.Length && this.p[this.i + 1] == c && c < 0x80 && "&!#$%*+,.:;<=>?@^`~".IndexOf((char)c) >= 0)
        {
            throw this.Error("Invalid set operation in character class");
        }

        this.i++;
        return c;
    }

    /// <summary>
    /// Reads \q{...}. Alternatives of exactly one code point join the set, and all others, the
    /// empty string included, become strings. Example: "\q{a|bc|}" gives the set {a}, the strings
    /// "bc" and "", and may-contain-strings.
    /// </summary>
    private ClassSetValue ClassStringDisjunction()
    {
        if (!this.Eat('{'))
        {
            throw this.Error("Invalid escape");
        }

        System.Collections.Generic.List<int> current = [];
        System.Collections.Generic.List<int[]> strings = [];
        int[] single = [];
        bool mayContainStrings = false;
        while (true)
        {
            if (!this.More())
            {
                throw this.Error("Unterminated character class");
            }

            int c = this.Peek();
            if (c == '|' || c == '}')
            {
                this.i++;
                if (current.Count == 1)
                {
                    single = EcmaRegexUnicode.Union(single, this.Folded([current[0], current[0]]));
                }
                else
                {
                    // Even one string makes the result may-contain-strings.
                    mayContainStrings = true;
                    strings.Add(this.CanonicalString(current));
                }

                current.Clear();
                if (c == '}')
                {
                    break;
                }

                continue;
            }

            current.Add(this.ClassSetCharacter());
        }

        return new ClassSetValue(single, strings, mayContainStrings);
    }

    /// <summary>
    /// Pairs a set with the strings of a string property, canonicalised like \q strings so that set
    /// operations compare them alike.
    /// </summary>
    private ClassSetValue StringsValue(int[] set, int[][] strings)
    {
        System.Collections.Generic.List<int[]> canonical = new(strings.Length);
        foreach (int[] str in strings)
        {
            canonical.Add(this.CanonicalString(str));
        }

        this.work.Spend(1 + (strings.Length / 32)); // Each property of strings contributes a whole table.
        return new ClassSetValue(set, canonical, true);
    }

    /// <summary>
    /// Under ignoreCase each code point is canonicalised, so strings that differ only in case
    /// compare equal in HasString.
    /// </summary>
    private int[] CanonicalString(System.Collections.Generic.IReadOnlyList<int> codePoints)
    {
        int[] result = new int[codePoints.Count];
        for (int k = 0; k < result.Length; k++)
        {
            result[k] = this.ignoreCase ? this.tables.Canonicalize(codePoints[k], true) : codePoints[k];
        }

        return result;
    }

    /// <summary>
    /// Merges the sets and adds each right-hand string not already present; the result may contain
    /// strings if either side may.
    /// </summary>
    private static ClassSetValue Union(ClassSetValue left, ClassSetValue right)
    {
        System.Collections.Generic.List<int[]> strings = [.. left.Strings];
        foreach (int[] str in right.Strings)
        {
            if (!HasString(strings, str))
            {
                strings.Add(str);
            }
        }

        return new ClassSetValue(
            EcmaRegexUnicode.Union(left.Set, right.Set),
            strings,
            left.MayContainStrings || right.MayContainStrings);
    }

    /// <summary>
    /// Keeps only the strings found on both sides; the result may contain strings only if both
    /// sides may.
    /// </summary>
    private static ClassSetValue Intersect(ClassSetValue left, ClassSetValue right)
    {
        System.Collections.Generic.List<int[]> strings = [];
        foreach (int[] str in left.Strings)
        {
            if (HasString(right.Strings, str))
            {
                strings.Add(str);
            }
        }

        return new ClassSetValue(
            EcmaRegexUnicode.Intersect(left.Set, right.Set),
            strings,
            left.MayContainStrings && right.MayContainStrings);
    }

    /// <summary>
    /// Removes left-hand strings found on the right, takes the set difference within max, and
    /// carries the left side's flag alone.
    /// </summary>
    private ClassSetValue Subtract(ClassSetValue left, ClassSetValue right)
    {
        System.Collections.Generic.List<int[]> strings = [];
        foreach (int[] str in left.Strings)
        {
            if (!HasString(right.Strings, str))
            {
                strings.Add(str);
            }
        }

        return new ClassSetValue(
            EcmaRegexUnicode.Difference(left.Set, right.Set, this.max),
            strings,
            left.MayContainStrings);
    }

    /// <summary>
    /// Linear search comparing element by element, so its cost grows with the size of the list.
    /// </summary>
    private static bool HasString(System.Collections.Generic.List<int[]> strings, int[] str)
    {
        foreach (int[] item in strings)
        {
            if (item.AsSpan().SequenceEqual(str))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns a class set value into a node: a plain Set node when there are no strings, otherwise a
    /// non-capturing group over an alternation of the strings, the set and perhaps an empty branch.
    /// </summary>
    private EcmaRegexNode ClassNode(ClassSetValue value, bool negated)
    {
        if (negated)
        {
            // Callers reject negation when strings are possible, so only the set is complemented.
            return SetNode(EcmaRegexUnicode.Complement(value.Set, this.max));
        }

        if (value.Strings.Count == 0)
        {
            return SetNode(value.Set);
        }

        System.Collections.Generic.List<int[]> ordered = [.. value.Strings];
        // Longer strings come first so the alternation tries the longest match before its
        // prefixes. Single characters follow, as the set, and the empty string goes last.
        ordered.Sort((x, y) => y.Length.CompareTo(x.Length));
        System.Collections.Generic.List<EcmaRegexNode> alternatives = new(ordered.Count + 1);
        foreach (int[] str in ordered)
        {
            // Empty strings are skipped here and added once, at the end, after the set.
            if (str.Length == 0)
            {
                continue;
            }

            EcmaRegexNode[] chars = new EcmaRegexNode[str.Length];
            for (int k = 0; k < str.Length; k++)
            {
                // CharNode applies the current ignoreCase folding to each character.
                chars[k] = this.CharNode(str[k]);
            }

            alternatives.Add(new EcmaRegexNode(EcmaRegexNodeKind.Cat) { Subs = chars });
        }

        if (value.Set.Length > 0)
        {
            alternatives.Add(SetNode(value.Set));
        }

        // Sorted by descending length, the last entry is the shortest, so this one check finds any
        // empty string. Example: the strings "bc" and "" with the set {a} give the alternatives
        // bc, [a] and empty.
        if (ordered[^1].Length == 0)
        {
            alternatives.Add(new EcmaRegexNode(EcmaRegexNodeKind.Empty));
        }

        this.work.Spend(1 + (alternatives.Count / 8)); // Each alternative is a subtree like a group body.
        return new EcmaRegexNode(EcmaRegexNodeKind.Group)
        {
            Subs = [new EcmaRegexNode(EcmaRegexNodeKind.Alt) { Subs = [.. alternatives] }],
        };
    }

    /// <summary>The class-member form: returns the atom's single code point and leaves any class set in atomSet.</summary>
    private int ClassAtom()
    {
        this.atomSet = null;
        // An unescaped character, '-' included, is its own code point.
        int c = this.p[this.i++];
        if (c != '\\')
        {
            return c;
        }

        if (!this.More())
        {
            throw this.Error("\\ at end of pattern");
        }

        int e = this.Peek();
        if (e == 'b')
        {
            this.i++;
            return 0x08;
        }

        int[]? set = this.ClassEscape(e);
        if (set is not null)
        {
            this.atomSet = set;
            // 0 is only a placeholder; callers check atomSet first.
            return 0;
        }

        return this.CharacterEscape(inClass: true);
    }

    // A class set's code point ranges as flat pairs, with the strings it holds.
    private readonly struct ClassSetValue(int[] set, System.Collections.Generic.List<int[]> strings, bool mayContainStrings)
    {
        public int[] Set { get; } = set;

        public System.Collections.Generic.List<int[]> Strings { get; } = strings;

        public bool MayContainStrings { get; } = mayContainStrings;
    }

    /// <summary>
    /// Holds the whole range plus the complements used for '.', \D, both \W tables and \S over
    /// 0..max, each computed once when the instance is built.
    /// </summary>
    private sealed class Complements
    {
        public Complements(int max)
        {
            this.Any = [0, max];
            this.Dot = EcmaRegexUnicode.Complement(LineTerminators, max);
            this.NotDigit = EcmaRegexUnicode.Complement(Digit, max);
            this.NotWord = EcmaRegexUnicode.Complement(Word, max);
            this.NotFoldWord = EcmaRegexUnicode.Complement(FoldWord, max);
            this.NotSpace = EcmaRegexUnicode.Complement(Space, max);
        }

        public int[] Any { get; }

        public int[] Dot { get; }

        public int[] NotDigit { get; }

        public int[] NotWord { get; }

        public int[] NotFoldWord { get; }

        public int[] NotSpace { get; }
    }
}
