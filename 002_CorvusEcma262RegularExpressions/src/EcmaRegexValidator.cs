using System;
using System.Buffers;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Validates an ECMAScript pattern, given as UTF-16 or UTF-8 text, without allocating a copy of it.
/// </summary>
internal ref struct EcmaRegexValidator
{
    private const int Invalid = -2;

    private const int KindGroup = 0;
    private const int KindLookahead = 1;
    private const int KindLookbehind = 2;

    // A class frame and its four slots: whether it is negated, its phase, its set operator, and
    // whether it may contain strings.
    private const int ClassFrame = 4;
    private const int PhaseStart = 0;
    private const int PhaseUnion = 1;
    private const int PhaseOperands = 2;
    private const int WaitingFirst = 3;
    private const int WaitingUnion = 4;
    private const int WaitingOperand = 5;

    private readonly ReadOnlySpan<char> chars;
    private readonly ReadOnlySpan<byte> bytes;
    private readonly bool utf8;
    private readonly int end;
    private readonly bool unicode;
    private readonly bool unicodeSets;
    private readonly bool es2020;
    private readonly UnicodeTables tables;
    private int i;
    private bool hasNames;
    private int groupCount;
    private int disjunctions;
    private IntStack path;
    private IntStack frames;
    private IntStack names;
    private IntStack namePaths;
    private Span<int> nameTable;
    private int[] rentedNameTable;
    private int distinctNames;
    private IntStack references;
    private IntStack classes;

    private EcmaRegexValidator(
        ReadOnlySpan<char> chars,
        ReadOnlySpan<byte> bytes,
        bool utf8,
        bool unicode,
        bool unicodeSets,
        RegexEdition edition,
        RegexUnicodeVersion unicodeVersion,
        Span<int> scratch)
    {
        this.chars = chars;
        this.bytes = bytes;
        this.utf8 = utf8;
        // UTF-8 positions are byte offsets doubled, so the odd position can name the trail
        // surrogate of a supplementary character read without the unicode flag; a 3-byte pattern
        // ends at 6.
        this.end = utf8 ? bytes.Length * 2 : chars.Length;
        // The unicode-sets flag implies every unicode rule, so later checks test only this field
        // for both flags.
        this.unicode = unicode | unicodeSets;
        this.unicodeSets = unicodeSets;
        this.es2020 = edition == RegexEdition.Es2020;
        this.tables = UnicodeTables.For(unicodeVersion);
        this.i = 0;
        this.hasNames = false;
        this.groupCount = 0;
        this.disjunctions = 0;
        // The six stacks and the name table split the 352-int scratch without overlap: 0-63,
        // 64-95, 96-159, 160-223, 224-255, 256-319 and 320-351. Any resize must keep these slices
        // disjoint and inside the stackalloc.
        this.path = new IntStack(scratch.Slice(0, 64));
        this.frames = new IntStack(scratch.Slice(64, 32));
        this.names = new IntStack(scratch.Slice(96, 64));
        this.namePaths = new IntStack(scratch.Slice(160, 64));
        this.references = new IntStack(scratch.Slice(224, 32));
        this.classes = new IntStack(scratch.Slice(256, 64));
        // The table length must stay a power of two, because probing masks a hash with Length - 1;
        // 32 gives the mask 31.
        this.nameTable = scratch.Slice(320, 32);
        // A zero slot means empty and a stored entry is its index plus one, so the table must
        // start cleared.
        this.nameTable.Clear();
        this.rentedNameTable = null;
        this.distinctNames = 0;
    }

    public static bool IsValid(ReadOnlySpan<char> pattern, bool unicode, bool unicodeSets, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
    {
        Span<int> scratch = stackalloc int[352];
        var validator = new EcmaRegexValidator(pattern, default, false, unicode, unicodeSets, edition, unicodeVersion, scratch);
        try
        {
            return validator.Validate();
        }
        finally
        {
            validator.Dispose();
        }
    }

    public static bool IsValid(ReadOnlySpan<byte> pattern, bool unicode, bool unicodeSets, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
    {
        // At decodes UTF-8 without checking continuation bytes or lengths, so malformed input has
        // to be refused before any position is read.
        if (Utf8Check.FirstInvalid(pattern) >= 0)
        {
            return false;
        }

        Span<int> scratch = stackalloc int[352];
        var validator = new EcmaRegexValidator(default, pattern, true, unicode, unicodeSets, edition, unicodeVersion, scratch);
        try
        {
            return validator.Validate();
        }
        finally
        {
            validator.Dispose();
        }
    }

    private void Dispose()
    {
        this.path.Dispose();
        this.frames.Dispose();
        this.names.Dispose();
        this.namePaths.Dispose();
        this.references.Dispose();
        this.classes.Dispose();
        if (this.rentedNameTable is not null)
        {
            ArrayPool<int>.Shared.Return(this.rentedNameTable);
            this.rentedNameTable = null;
        }
    }

    private static bool IsDigit(int c) => c >= '0' && c <= '9';

    private static int HexValue(int c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    private static bool IsOneOf(int c, string set) => c >= 0 && c < 0x80 && set.IndexOf((char)c) >= 0;

    /// <summary>
    /// Decodes the code point at a pattern position and the position after it. UTF-16 without
    /// the unicode flag can return a lone surrogate. UTF-8 positions are byte offsets doubled;
    /// without the unicode flag a supplementary character is read as two surrogates, the odd
    /// position naming the trail one.
    /// </summary>
    private readonly int At(int pos, out int next)
    {
        if (!this.utf8)
        {
            char c = this.chars[pos];
            if (this.unicode && char.IsHighSurrogate(c) && pos + 1 < this.chars.Length && char.IsLowSurrogate(this.chars[pos + 1]))
            {
                next = pos + 2;
                return char.ConvertToUtf32(c, this.chars[pos + 1]);
            }

            next = pos + 1;
            return c;
        }

        int byteAt = pos >> 1;
        int b0 = this.bytes[byteAt];
        int length, value;
        if (b0 < 0x80)
        {
            length = 1;
            value = b0;
        }
        else if (b0 < 0xE0)
        {
            length = 2;
            value = ((b0 & 0x1F) << 6) | (this.bytes[byteAt + 1] & 0x3F);
        }
        else if (b0 < 0xF0)
        {
            length = 3;
            value = ((b0 & 0x0F) << 12) | ((this.bytes[byteAt + 1] & 0x3F) << 6) | (this.bytes[byteAt + 2] & 0x3F);
        }
        else
        {
            length = 4;
            value = ((b0 & 0x07) << 18) | ((this.bytes[byteAt + 1] & 0x3F) << 12)
                | ((this.bytes[byteAt + 2] & 0x3F) << 6) | (this.bytes[byteAt + 3] & 0x3F);
        }

        if (value > 0xFFFF && !this.unicode)
        {
            if ((pos & 1) == 0)
            {
                // Setting the low bit keeps the same byte offset, so the next read of this
                // character yields the trail surrogate and then moves on past its bytes.
                next = pos | 1;
                // For U+1F600, value - 0x10000 is 0xF600; shifted right by 10 that is 0x3D, giving
                // lead 0xD83D, and its low ten bits 0x200 give trail 0xDE00.
                return 0xD800 + ((value - 0x10000) >> 10);
            }

            next = (byteAt + length) << 1;
            return 0xDC00 + ((value - 0x10000) & 0x3FF);
        }

        next = (byteAt + length) << 1;
        return value;
    }

    private readonly bool More() => this.i < this.end;

    private readonly int Peek() => this.i >= this.end ? -1 : this.At(this.i, out _);

    private readonly int PeekSecond()
    {
        if (this.i >= this.end)
        {
            return -1;
        }

        this.At(this.i, out int next);
        return next >= this.end ? -1 : this.At(next, out _);
    }

    private int Next()
    {
        int c = this.At(this.i, out int next);
        this.i = next;
        return c;
    }

    private bool Eat(int c)
    {
        if (this.i < this.end && this.At(this.i, out int next) == c)
        {
            this.i = next;
            return true;
        }

        return false;
    }

    private bool Validate()
    {
        this.ScanGroups();
        this.PushDisjunction();
        while (this.More())
        {
            int c = this.Peek();
            if (c == '|')
            {
                this.Next();
                // The last path entry counts alternatives in the innermost disjunction, so a '|'
                // moves every later name declaration into a new alternative.
                this.path[this.path.Count - 1]++;
            }
            else if (c == ')')
            {
                if (this.frames.Count == 0)
                {
                    return false;
                }

                this.Next();
                // Each disjunction adds two path entries, its id and its alternative index, so a
                // closing parenthesis drops both.
                this.path.Count -= 2;
                int kind = this.frames.Pop();
                // Annex B lets a lookahead take a quantifier outside the unicode flags; a
                // lookbehind never can.
                bool quantifiable = kind != KindLookahead && kind != KindLookbehind || (!this.unicode && kind == KindLookahead);
                int result = this.Quantifier();
                if (result < 0 || (result > 0 && !quantifiable))
                {
                    return false;
                }
            }
            else if (c == '(')
            {
                int frame = this.GroupOrLook();
                if (frame < 0)
                {
                    return false;
                }

                this.frames.Push(frame);
                this.PushDisjunction();
            }
            else
            {
                if (!this.Term(c, out bool quantifiable))
                {
                    return false;
                }

                int result = this.Quantifier();
                if (result < 0 || (result > 0 && !quantifiable))
                {
                    return false;
                }
            }
        }

        if (this.frames.Count != 0)
        {
            return false;
        }

        // References are stored as start/stop pairs, so the loop steps by two. A name may be
        // declared after its reference, which is why resolution waits until the whole pattern is
        // read.
        for (int e = 0; e < this.references.Count; e += 2)
        {
            if (!this.FindName(this.references[e], this.references[e + 1], NameHash(this.references[e], this.references[e + 1]), out _))
            {
                return false;
            }
        }

        return true;
    }

    private void PushDisjunction()
    {
        // The counter gives every disjunction a distinct id, so two paths agree on an id only when
        // they pass through the same disjunction.
        this.path.Push(++this.disjunctions);
        this.path.Push(0);
    }

    /// <summary>
    /// One lexical pass over the pattern ahead of any other work. It counts the capturing groups
    /// and notes whether any of them is named, since a backreference may stand before the group
    /// it refers to.
    /// </summary>
    private void ScanGroups()
    {
        // A bracket opens or closes a class at any depth, so this scan does not follow nested
        // unicode-sets classes. It only has to find the capturing parentheses outside classes.
        bool inClass = false;
        for (int p = 0; p < this.end;)
        {
            int c = this.At(p, out p);
            if (c == '\\')
            {
                // The escaped character is skipped whole so that \( or \[ opens neither a group
                // nor a class.
                if (p < this.end)
                {
                    this.At(p, out p);
                }
            }
            else if (c == '[')
            {
                inClass = true;
            }
            else if (c == ']')
            {
                inClass = false;
            }
            else if (c == '(' && !inClass)
            {
                int after = this.end;
                int kind = p < this.end ? this.At(p, out after) : -1;
                if (kind != '?')
                {
                    this.groupCount++;
                }
                else
                {
                    int q = this.end;
                    int marker = after < this.end ? this.At(after, out q) : -1;
                    int third = marker >= 0 && q < this.end ? this.At(q, out _) : -1;
                    // "(?<" followed by '=' or '!' is a lookbehind, so only the other forms
                    // declare a named group. The name itself is checked later, not here.
                    if (marker == '<' && third >= 0 && third != '=' && third != '!')
                    {
                        this.groupCount++;
                        this.hasNames = true;
                    }
                }
            }
        }
    }

    private bool Term(int c, out bool quantifiable)
    {
        quantifiable = true;
        switch (c)
        {
            case '^':
            case '$':
                this.Next();
                quantifiable = false;
                return true;

            case '.':
                this.Next();
                return true;

            case '[':
                return this.unicodeSets ? this.ClassSetExpression() : this.CharacterClass();

            case '\\':
                return this.AtomEscape(out quantifiable);

            // A quantifier at the start of a term has nothing before it to repeat.
            case '*' or '+' or '?':
                return false;

            case '{':
                // Annex B takes a lone brace literally outside the unicode flags.
                if (this.unicode || this.LooksLikeQuantifier())
                {
                    return false;
                }

                this.Next();
                return true;

            // Under the unicode flags a lone closing bracket or brace is a syntax error. Annex B
            // takes it literally.
            case ']' or '}':
                if (this.unicode)
                {
                    return false;
                }

                this.Next();
                return true;

            default:
                this.Next();
                return true;
        }
    }

    private readonly bool LooksLikeQuantifier()
    {
        // This local shadows the cursor field, so looking ahead never moves the cursor. The
        // position of '{' is skipped first.
        int i = this.i;
        this.At(i, out int next);
        int start = next;
        int d = next;
        int c = -1;
        while (d < this.end && IsDigit(c = this.At(d, out next)))
        {
            d = next;
        }

        // At least one digit must follow the brace; "{,5}" is not a quantifier, and running out of
        // input mid-way means none is present.
        if (d == start || d >= this.end)
        {
            return false;
        }

        c = this.At(d, out next);
        if (c == '}')
        {
            return true;
        }

        if (c != ',')
        {
            return false;
        }

        d = next;
        while (d < this.end && IsDigit(this.At(d, out next)))
        {
            d = next;
        }

        return d < this.end && this.At(d, out _) == '}';
    }

    /// <summary>
    /// Compares two runs of decimal digits by value. A fixed-width integer cannot hold a count a
    /// pattern may write arbitrarily many digits of, so the relative order is decided digit by
    /// digit instead. A UTF-8 position is a byte offset doubled, and each ASCII digit takes one byte.
    /// </summary>
    private readonly int CompareDigits(int aStart, int aEnd, int bStart, int bEnd)
        => this.utf8
            ? EcmaRegexParser.CompareDigits(this.bytes[(aStart >> 1)..(aEnd >> 1)], this.bytes[(bStart >> 1)..(bEnd >> 1)])
            : EcmaRegexParser.CompareDigits(this.chars[aStart..aEnd], this.chars[bStart..bEnd]);

    /// <summary>
    /// A saturating decimal number, or -1 when no digit stands at the position. Only its order
    /// against <see cref="groupCount"/> is ever needed.
    /// </summary>
    private int Number()
    {
        int start = this.i;
        long value = 0;
        while (this.More() && IsDigit(this.Peek()))
        {
            // Saturating below int.MaxValue stops a long digit run from overflowing. The value
            // only has to compare correctly with groupCount, which can never reach this cap.
            value = Math.Min((value * 10) + (this.Next() - '0'), int.MaxValue - 1);
        }

        return this.i == start ? -1 : (int)value;
    }

    /// <summary>
    /// Skips a quantifier at the pattern position. -1 reports a quantifier that is syntactically
    /// invalid where it stands; 0 reports that there is none.
    /// </summary>
    private int Quantifier()
    {
        int c = this.Peek();
        if (c == '*' || c == '+' || c == '?')
        {
            this.Next();
        }
        else if (c == '{' && this.LooksLikeQuantifier())
        {
            this.Next();
            int minimumStart = this.i;
            this.Number();
            int minimumEnd = this.i;
            bool lessThanMinimum = false;
            if (this.Eat(','))
            {
                if (this.Peek() != '}')
                {
                    int maximumStart = this.i;
                    this.Number();
                    // The maximum is compared by its digits so that {99999999999,1} is still
                    // rejected even when both numbers overflow any integer.
                    lessThanMinimum = this.CompareDigits(maximumStart, this.i, minimumStart, minimumEnd) < 0;
                }
            }

            if (!this.Eat('}') || lessThanMinimum)
            {
                return -1;
            }
        }
        else
        {
            return 0;
        }

        // A trailing '?' makes the quantifier lazy and is part of it, not a new term.
        this.Eat('?');
        return 1;
    }

    /// <summary>
    /// The kind of group opening at the position, or -1 when it is invalid.
    /// </summary>
    private int GroupOrLook()
    {
        this.Next();
        if (!this.Eat('?'))
        {
            return KindGroup;
        }

        if (this.Eat(':'))
        {
            return KindGroup;
        }

        if (this.Peek() is 'i' or 'm' or 's' or '-')
        {
            // Modifier groups are rejected under the ES2020 edition. Execution falls through, and
            // since a modifier letter or '-' is none of the forms tested below, GroupOrLook
            // returns -1.
            if (!this.es2020)
            {
                return this.ModifierGroup() ? KindGroup : -1;
            }
        }

        if (this.Eat('=') || this.Eat('!'))
        {
            return KindLookahead;
        }

        if (this.Eat('<'))
        {
            if (this.Eat('=') || this.Eat('!'))
            {
                return KindLookbehind;
            }

            if (!this.GroupName(out int start, out int stop))
            {
                return -1;
            }

            int hash = NameHash(start, stop);
            bool found = this.FindName(start, stop, hash, out int slot);
            if (found)
            {
                int entry = this.nameTable[slot] - 1;
                // A repeated name is allowed only outside ES2020, and only when the two
                // declarations sit in different alternatives of one disjunction.
                if (this.es2020 || !this.SeparateAlternatives(this.names[entry + 2], this.names[entry + 3]))
                {
                    return -1;
                }
            }

            // A names record is five ints: name start, name stop, offset of its path in namePaths,
            // path length, and hash. The name table stores the record index plus one.
            int at = this.names.Count;
            this.names.Push(start);
            this.names.Push(stop);
            this.names.Push(this.namePaths.Count);
            this.names.Push(this.path.Count);
            this.names.Push(hash);
            for (int k = 0; k < this.path.Count; k++)
            {
                this.namePaths.Push(this.path[k]);
            }

            if (found)
            {
                // The slot now points at the newest declaration of the name, so a later duplicate
                // is checked against it. Earlier declarations are not checked again.
                this.nameTable[slot] = at + 1;
            }
            else
            {
                this.AddName(slot, at);
            }

            return KindGroup;
        }

        return -1;
    }

    /// <summary>
    /// Whether a stored path and the current one part in different alternatives of a disjunction
    /// they share, so that a name declared on both is never declared twice in one match.
    /// </summary>
    private readonly bool SeparateAlternatives(int otherStart, int otherLength)
    {
        // Paths are (disjunction id, alternative) pairs from the outermost disjunction inward. The
        // walk stops at the first disjunction the two do not share, because beyond that point they
        // never part inside a common one.
        for (int a = 0; (2 * a) + 1 < otherLength && 2 * a + 1 < this.path.Count
            && this.namePaths[otherStart + (2 * a)] == this.path[2 * a]; a++)
        {
            if (this.namePaths[otherStart + (2 * a) + 1] != this.path[(2 * a) + 1])
            {
                return true;
            }
        }

        return false;
    }

    private bool ModifierGroup()
    {
        int seen = 0;
        bool removing = false;
        while (!this.Eat(':'))
        {
            int c = this.Peek();
            if (c == '-')
            {
                if (removing)
                {
                    return false;
                }

                this.Next();
                removing = true;
            }
            else
            {
                int flag = c switch
                {
                    'i' => 1,
                    'm' => 2,
                    's' => 4,
                    _ => 0,
                };

                if (flag == 0 || (seen & flag) != 0)
                {
                    return false;
                }

                this.Next();
                seen |= flag;
            }
        }

        // "(?-:" and "(?:" with no flags are rejected here; at least one flag has to be named. A
        // flag may not appear on both sides of '-' because seen covers both.
        return seen != 0;
    }

    private bool GroupName(out int start, out int stop)
    {
        start = this.i;
        stop = this.i;
        int characters = 0;
        while (true)
        {
            if (this.Peek() == '>')
            {
                stop = this.i;
                this.Next();
                break;
            }

            if (!this.More())
            {
                return false;
            }

            int name = this.NameCharacter(out bool groupNameOk);
            if (!groupNameOk
                || (characters == 0 ? !this.tables.IsNameStart(name) : !this.tables.IsNamePart(name)))
            {
                return false;
            }

            characters++;
        }

        // An empty name "<>" is rejected.
        return characters != 0;
    }

    private int NameCharacter(out bool ok)
    {
        ok = true;
        int c = this.Next();
        if (c == '\\')
        {
            if (!this.Eat('u'))
            {
                ok = false;
                return -1;
            }

            c = this.UnicodeEscape(braces: true, pairs: true);
            ok = c >= 0;
        }
        else if (!this.unicode && c >= 0xD800 && c <= 0xDBFF && this.More() && this.Peek() >= 0xDC00 && this.Peek() <= 0xDFFF)
        {
            // Without the unicode flag a literal supplementary character arrives as two
            // surrogates. They are joined so that the ID_Start and ID_Continue tests see the whole
            // code point.
            c = char.ConvertToUtf32((char)c, (char)this.Next());
        }

        return c;
    }

    /// <summary>
    /// Hashes a group name as the cursor would read it.
    /// </summary>
    private int NameHash(int start, int stop)
    {
        // NameCharacter moves the shared cursor, so the current position is saved and restored
        // around it.
        int position = this.i;
        uint hash = 2166136261;
        this.i = start;
        while (this.i < stop)
        {
            hash = (hash ^ (uint)this.NameCharacter(out _)) * 16777619;
        }

        this.i = position;
        return (int)hash;
    }

    /// <summary>
    /// Finds the slot of an equal name, or the first free slot along that name's probe sequence
    /// when there is not one.
    /// </summary>
    private bool FindName(int start, int stop, int hash, out int slot)
    {
        int mask = this.nameTable.Length - 1;
        // A negative hash still lands inside the table, because the mask clears the sign bit.
        slot = hash & mask;
        // The loop ends only because AddName keeps the table at most half full, which guarantees
        // an empty slot.
        while (true)
        {
            int entry = this.nameTable[slot];
            if (entry == 0)
            {
                return false;
            }

            int at = entry - 1;
            if (this.names[at + 4] == hash && this.SameName(start, stop, this.names[at], this.names[at + 1]))
            {
                return true;
            }

            slot = (slot + 1) & mask;
        }
    }

    /// <summary>
    /// Records a new name in a free slot, doubling the table once it is half full so that a probe
    /// along one of its sequences always finds a free slot.
    /// </summary>
    private void AddName(int slot, int entry)
    {
        this.nameTable[slot] = entry + 1;
        // The table doubles once more than half of it is taken: with 32 slots, the seventeenth
        // distinct name triggers a rehash into 64 slots.
        if (++this.distinctNames * 2 <= this.nameTable.Length)
        {
            return;
        }

        int[] rented = ArrayPool<int>.Shared.Rent(this.nameTable.Length * 2);
        // ArrayPool may return a longer array. Only exactly twice the old length is used, so the
        // power-of-two mask stays valid.
        Span<int> table = rented.AsSpan(0, this.nameTable.Length * 2);
        table.Clear();
        int mask = table.Length - 1;
        foreach (int stored in this.nameTable)
        {
            if (stored != 0)
            {
                // Offset four in a names record is the stored hash, so rehashing needs no second
                // pass over the pattern.
                int s = this.names[stored - 1 + 4] & mask;
                while (table[s] != 0)
                {
                    s = (s + 1) & mask;
                }

                table[s] = stored;
            }
        }

        // The old table is returned only when it was rented. The first table is stack scratch and
        // must not go back to the pool.
        if (this.rentedNameTable is not null)
        {
            ArrayPool<int>.Shared.Return(this.rentedNameTable);
        }

        this.rentedNameTable = rented;
        this.nameTable = table;
    }

    private bool SameName(int aStart, int aStop, int bStart, int bStop)
    {
        int position = this.i;
        int a = aStart;
        int b = bStart;
        bool equal = true;
        while (equal)
        {
            bool aEnded = a >= aStop;
            bool bEnded = b >= bStop;
            if (aEnded || bEnded)
            {
                equal = aEnded && bEnded;
                break;
            }

            this.i = a;
            int x = this.NameCharacter(out _);
            a = this.i;
            this.i = b;
            int y = this.NameCharacter(out _);
            b = this.i;
            // Names are compared by decoded code point, so an escaped spelling and a literal one
            // are the same name.
            equal = x == y;
        }

        this.i = position;
        return equal;
    }

    /// <summary>
    /// An escape outside a character class.
    /// </summary>
    private bool AtomEscape(out bool quantifiable)
    {
        quantifiable = true;
        this.Next();
        if (!this.More())
        {
            return false;
        }

        int c = this.Peek();
        if (c == 'b' || c == 'B')
        {
            this.Next();
            quantifiable = false;
            return true;
        }

        if (c == 'k')
        {
            this.Next();
            // With neither unicode flag nor any named group, \k stands for the letter k.
            if (!this.unicode && !this.hasNames)
            {
                // The non-unicode grammars take the letter literally when no name exists at all.
                return true;
            }

            if (!this.Eat('<') || !this.GroupName(out int start, out int stop))
            {
                return false;
            }

            // The name is resolved in whole afterwards, since it may be declared later in the pattern.
            this.references.Push(start);
            this.references.Push(stop);
            return true;
        }

        if (c >= '1' && c <= '9')
        {
            int backreferenceAt = this.i;
            // The whole digit run is read as one number. "\10" with ten or more groups is one
            // backreference and does not become \1 followed by '0'.
            if (this.Number() <= this.groupCount)
            {
                return true;
            }

            // Outside the unicode flags, a number greater than the group count falls back to a
            // legacy octal escape or to a literal digit.
            if (this.unicode)
            {
                return false;
            }

            this.i = backreferenceAt;
            this.LegacyOctal();
            return true;
        }

        int classEscape = this.ClassEscape(c, out _);
        if (classEscape != 0)
        {
            return classEscape > 0;
        }

        return this.CharacterEscape(false) != Invalid;
    }

    /// <summary>
    /// Up to three octal digits under the 255 cap, as non-unicode grammars take them; with no
    /// octal digit the next character is read as itself.
    /// </summary>
    private int LegacyOctal()
    {
        int value = 0;
        int digits = 0;
        // The 255 cap stops at the digit that would overflow: "\400" reads as \40 followed by '0',
        // and "\377" is the largest three-digit octal escape.
        while (digits < 3 && this.More() && this.Peek() >= '0' && this.Peek() <= '7' && (value * 8) + (this.Peek() - '0') <= 255)
        {
            value = (value * 8) + (this.Next() - '0');
            digits++;
        }

        // "\8" and "\9" are not octal, so the escape stands for the digit itself.
        return digits == 0 ? this.Next() : value;
    }

    /// <summary>
    /// A class or property escape. 0 names neither, so the caller tries a character escape; 1
    /// with <paramref name="strings"/> set names a property whose values can span more than one
    /// character and is only legal in a unicode sets class.
    /// </summary>
    private int ClassEscape(int c, out bool strings)
    {
        strings = false;
        switch (c)
        {
            case 'd' or 'D' or 's' or 'S' or 'w' or 'W':
                this.Next();
                return 1;

            case 'p' or 'P':
                if (!this.unicode)
                {
                    return 0;
                }

                this.Next();
                if (!this.Eat('{'))
                {
                    return -1;
                }

                int start = this.i;
                int length = 0;
                while (this.More() && this.Peek() != '}')
                {
                    this.Next();
                    length++;
                }

                if (!this.Eat('}'))
                {
                    return -1;
                }

                // A braced property of more than 128 characters is rejected before it reaches the
                // stackalloc that its length sizes.
                if (length > 128)
                {
                    return -1;
                }

                // Property names are ASCII, so any character beyond one UTF-16 unit cannot match.
                Span<char> name = stackalloc char[length];
                int at = start;
                for (int n = 0; n < length; n++)
                {
                    int value = this.At(at, out at);
                    name[n] = value > 0xFFFF ? '\uFFFF' : (char)value;
                }

                // The ES2020 edition also needs the property in that edition's list, so names
                // added to Unicode later are rejected there.
                bool property = (!this.es2020 || Es2020Properties.Has(name)) && this.tables.HasProperty(name);
                if (!property && this.unicodeSets && this.tables.IsStringProperty(name))
                {
                    // A property of strings cannot be complemented.
                    if (c == 'P')
                    {
                        return -1;
                    }

                    strings = true;
                }
                else if (!property)
                {
                    return -1;
                }

                return 1;

            default:
                return 0;
        }
    }

    /// <summary>
    /// Exactly <paramref name="digits"/> hexadecimal digits as one number, or -1 when the
    /// pattern holds fewer.
    /// </summary>
    private int Hex(int digits)
    {
        int p = this.i;
        int value = 0;
        for (int d = 0; d < digits; d++)
        {
            if (p >= this.end)
            {
                return -1;
            }

            int digit = HexValue(this.At(p, out p));
            if (digit < 0)
            {
                return -1;
            }

            value = (value * 16) + digit;
        }

        this.i = p;
        return value;
    }

    /// <summary>
    /// An escape as a character escape, returning its code point, or Invalid when the preceding
    /// context permits none of its forms. Classes and boundaries are the caller's concern.
    /// </summary>
    private int CharacterEscape(bool inClass)
    {
        int position = this.i;
        int c = this.Next();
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

                // A letter gives its low five bits; non-unicode grammars also take a digit or an
                // underscore that way in a class. Otherwise unicode grammars reject the escape and
                // the others read the backslash itself.
                if (control is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
                {
                    this.Next();
                    // The value is the letter's code modulo 32: 'J' (74) and 'j' (106) both give
                    // 10, a line feed.
                    return control % 32;
                }

                if (!this.unicode && inClass && (IsDigit(control) || control == '_'))
                {
                    this.Next();
                    return control % 32;
                }

                if (this.unicode)
                {
                    return Invalid;
                }

                // Rewinding to the 'c' makes the backslash a literal, and "c" is read again as an
                // ordinary character.
                this.i = position;
                return '\\';
            }

            case '0':
                if (this.More() && IsDigit(this.Peek()))
                {
                    // \0 takes no digit under the unicode grammars.
                    if (this.unicode)
                    {
                        return Invalid;
                    }

                    this.i = position;
                    return this.LegacyOctal();
                }

                return 0;

            case 'x':
            {
                int hex = this.Hex(2);
                if (hex >= 0)
                {
                    return hex;
                }

                // Outside the unicode flags, an incomplete \x stands for the letter x, and the
                // cursor stays just after it.
                return this.unicode ? Invalid : 'x';
            }

            case 'u':
            {
                int code = this.UnicodeEscape(braces: this.unicode, pairs: this.unicode);
                if (code >= 0)
                {
                    return code;
                }

                return this.unicode ? Invalid : 'u';
            }

            default:
                if (inClass && c >= '1' && c <= '9' && !this.unicode)
                {
                    this.i = position;
                    return this.LegacyOctal();
                }

                // Under the unicode flags only syntax characters, '/', and '-' inside a class may
                // be identity-escaped. Once any named group exists, \k is also invalid in every
                // grammar.
                return this.unicode && !IsOneOf(c, @"^$\.*+?()[]{}|/") && !(inClass && c == '-') || (c == 'k' && this.hasNames)
                    ? Invalid : c;
        }
    }

    /// <summary>
    /// Reads a unicode escape after its <c>u</c> and leaves the position after it. With
    /// <paramref name="braces"/> the braced form is taken when braces stand at the position; with
    /// <paramref name="pairs"/>, a lead surrogate joins an adjacent <c>\u</c> trail surrogate into
    /// one code point. Returns -1, moving nothing, when the escape is not present.
    /// </summary>
    private int UnicodeEscape(bool braces, bool pairs)
    {
        int position = this.i;
        if (braces && this.Eat('{'))
        {
            int mark = this.i;
            int value = 0;
            while (this.More() && HexValue(this.Peek()) >= 0)
            {
                if (value <= EcmaRegexUnicode.Max)
                {
                    value = (value * 16) + HexValue(this.Peek());
                }

                this.Next();
            }

            if (this.i == mark || !this.Eat('}') || value > EcmaRegexUnicode.Max)
            {
                this.i = position;
                return -1;
            }

            return value;
        }

        int lead = this.Hex(4);
        if (lead < 0)
        {
            return -1;
        }

        if (pairs && lead >= 0xD800 && lead <= 0xDBFF && this.Peek() == '\\' && this.PeekSecond() == 'u')
        {
            int resume = this.i;
            this.Next();
            this.Next();
            int trail = this.Hex(4);
            if (trail >= 0xDC00 && trail <= 0xDFFF)
            {
                return char.ConvertToUtf32((char)lead, (char)trail);
            }

            this.i = resume;
        }

        return lead;
    }

    /// <summary>
    /// A character class from its opening bracket to its matching one, following Annex B when
    /// the unicode flag is absent.
    /// </summary>
    private bool CharacterClass()
    {
        this.Next();
        this.Eat('^');
        while (true)
        {
            if (!this.More())
            {
                return false;
            }

            if (this.Eat(']'))
            {
                return true;
            }

            int classAtom = this.ClassAtom(out bool startIsEscape);
            if (classAtom == Invalid)
            {
                return false;
            }

            // A '-' just before ']' or at the end of input is a literal, not a range.
            if (this.Peek() == '-' && this.PeekSecond() >= 0 && this.PeekSecond() != ']')
            {
                this.Next();
                int rangeEnd = this.ClassAtom(out bool endIsEscape);
                if (rangeEnd == Invalid)
                {
                    return false;
                }

                // Annex B lets a class escape stand at either end of a range, where it makes the
                // '-' a literal. The unicode flag rejects that.
                if (startIsEscape || endIsEscape)
                {
                    if (this.unicode)
                    {
                        return false;
                    }

                    continue;
                }

                if (rangeEnd < classAtom)
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// One atom of a character class: a character or a <c>\b</c> backspace when
    /// <paramref name="isClassEscape"/> is false, otherwise a class or property escape, read
    /// as 0. Invalid when neither.
    /// </summary>
    private int ClassAtom(out bool isClassEscape)
    {
        isClassEscape = false;
        int c = this.Next();
        if (c != '\\')
        {
            return c;
        }

        if (!this.More())
        {
            return Invalid;
        }

        int follows = this.Peek();

        // \b is a backspace here and a boundary outside the class.
        if (follows == 'b')
        {
            this.Next();
            return '\b';
        }

        int probe = this.ClassEscape(follows, out _);
        if (probe != 0)
        {
            isClassEscape = true;
            // A class escape is reported through the flag and read as 0, so callers must check the
            // flag before comparing range bounds.
            return probe > 0 ? 0 : Invalid;
        }

        return this.CharacterEscape(true);
    }

    /// <summary>
    /// A <c>v</c> class from its opening bracket to the <c>]</c> that ends it. A class is either a
    /// union of elements or a chain of operands joined by one set operator; the two do not mix.
    /// </summary>
    private bool ClassSetExpression()
    {
        this.OpenClass();
        while (true)
        {
            // Class frames nest on one stack, so the innermost class is always the last four
            // slots.
            int top = this.classes.Count - ClassFrame;
            switch (this.classes[top + 1])
            {
                case PhaseStart:
                    if (this.Peek() == ']')
                    {
                        // An empty class contains no strings.
                        this.classes[top + 3] = 0;
                        if (!this.CloseClass(out bool done))
                        {
                            return false;
                        }

                        if (done)
                        {
                            return true;
                        }

                        break;
                    }

                    int first = this.ClassSetElement(out bool firstStrings, out bool range);
                    if (first < 0)
                    {
                        return false;
                    }

                    if (first > 0)
                    {
                        // When the first element is a nested class, this class waits, and
                        // CloseClass resumes it at this phase.
                        this.classes[top + 1] = WaitingFirst;
                    }
                    else if (!this.FirstOperand(top, firstStrings, range))
                    {
                        return false;
                    }

                    break;

                case PhaseUnion:
                    if (!this.More() || this.Peek() == ']')
                    {
                        if (!this.CloseClass(out bool close))
                        {
                            return false;
                        }

                        if (close)
                        {
                            return true;
                        }

                        break;
                    }

                    // SetOperator only looks ahead; any operator here is an error, so nothing
                    // needs consuming.
                    if (this.SetOperator() != 0)
                    {
                        // A set operator cannot follow a union of elements.
                        return false;
                    }

                    int rest = this.ClassSetElement(out bool restStrings, out bool restRange);
                    if (rest < 0)
                    {
                        return false;
                    }

                    if (rest > 0)
                    {
                        this.classes[top + 1] = WaitingUnion;
                    }
                    else if (restStrings)
                    {
                        this.classes[top + 3] = 1;
                    }

                    break;

                case PhaseOperands:
                    int op = this.SetOperator();
                    // An operator is matched as a code point, so "&&" matches '&', and after '&&'
                    // only '&&' may continue the chain. The same holds for "--".
                    if (op == this.classes[top + 2])
                    {
                        this.Next();
                        this.Next();
                        if (this.Peek() == ']' || !this.More())
                        {
                            // An operator needs an operand on its right.
                            return false;
                        }

                        int operand = this.ClassSetElement(out bool operandStrings, out bool operandRange);
                        // A range is a union construct, so it cannot be the right side of && or
                        // --.
                        if (operand < 0 || operandRange)
                        {
                            return false;
                        }

                        if (operand > 0)
                        {
                            this.classes[top + 1] = WaitingOperand;
                        }
                        else
                        {
                            this.Operand(top, operandStrings);
                        }
                    }
                    else if (this.Peek() != ']')
                    {
                        return false;
                    }
                    else
                    {
                        if (!this.CloseClass(out bool closed))
                        {
                            return false;
                        }

                        if (closed)
                        {
                            return true;
                        }
                    }

                    break;

                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Opens a class and records the context a close needs to resume the one it nested in.
    /// </summary>
    private void OpenClass()
    {
        this.Next();
        // The frame keeps the order negated, phase, operator, may-contain-strings; the offsets 0
        // to 3 used elsewhere depend on it.
        this.classes.Push(this.Eat('^') ? 1 : 0);
        this.classes.Push(PhaseStart);
        this.classes.Push(0);
        this.classes.Push(0);
    }

    /// <summary>
    /// Closes the innermost class, handing its completed operand to the one it nested in.
    /// </summary>
    private bool CloseClass(out bool done)
    {
        done = false;
        if (!this.Eat(']'))
        {
            return false;
        }

        int top = this.classes.Count - ClassFrame;
        bool negated = this.classes[top] != 0;
        bool mayContainStrings = this.classes[top + 3] != 0;
        if (negated && mayContainStrings)
        {
            // A class that may contain strings cannot be complemented.
            return false;
        }

        this.classes.Count -= ClassFrame;
        if (this.classes.Count == 0)
        {
            done = true;
            return true;
        }

        // A negated inner class was already refused if it may contain strings, so it contributes
        // none to the outer class.
        mayContainStrings &= !negated;
        int outer = this.classes.Count - ClassFrame;
        switch (this.classes[outer + 1])
        {
            case WaitingFirst:
                return this.FirstOperand(outer, mayContainStrings, false);

            case WaitingUnion:
                this.classes[outer + 1] = PhaseUnion;
                if (mayContainStrings)
                {
                    this.classes[outer + 3] = 1;
                }

                return true;

            default:
                // Whatever precedes here is the left of a set operation, so this is always its right.
                this.classes[outer + 1] = PhaseOperands;
                this.Operand(outer, mayContainStrings);
                return true;
        }
    }

    /// <summary>
    /// Settles whether a class continues as a union or as a set operation after its first element.
    /// </summary>
    private bool FirstOperand(int top, bool mayContainStrings, bool range)
    {
        this.classes[top + 3] = mayContainStrings ? 1 : 0;
        int op = this.SetOperator();
        if (op != 0)
        {
            // A range cannot be an operand of a set operation.
            if (range)
            {
                return false;
            }

            this.classes[top + 1] = PhaseOperands;
            this.classes[top + 2] = op;
            return true;
        }

        this.classes[top + 1] = PhaseUnion;
        return true;
    }

    /// <summary>
    /// Records what a right operand contributed: an intersection with an operand that holds no
    /// strings holds none either.
    /// </summary>
    private void Operand(int top, bool mayContainStrings)
    {
        // A subtraction keeps the left side's strings. Only && with a string-free right operand
        // clears the flag.
        if (this.classes[top + 2] == '&' && !mayContainStrings)
        {
            this.classes[top + 3] = 0;
        }
    }

    /// <summary>
    /// The set operator, <c>&amp;&amp;</c> or <c>--</c>, at the position, or 0 when there is none.
    /// </summary>
    private readonly int SetOperator()
    {
        int c = this.Peek();
        return (c == '&' || c == '-') && this.PeekSecond() == c ? c : 0;
    }

    /// <summary>
    /// One class set element: a nested class, a string alternation, a class escape, or one character,
    /// which a range may follow. 1 reports a nested class just opened, 0 an element read whole and -1
    /// an invalid one.
    /// </summary>
    private int ClassSetElement(out bool mayContainStrings, out bool range)
    {
        mayContainStrings = false;
        range = false;
        int c = this.Peek();
        if (c == '[')
        {
            this.OpenClass();
            return 1;
        }

        if (c == '\\')
        {
            int escape = this.PeekSecond();
            if (escape < 0)
            {
                return -1;
            }

            if (escape == 'q')
            {
                this.Next();
                this.Next();
                return this.ClassStringDisjunction(out mayContainStrings) ? 0 : -1;
            }

            int anchor = this.i;
            this.Next();
            int set = this.ClassEscape(escape, out bool strings);
            if (set < 0)
            {
                return -1;
            }

            if (set > 0)
            {
                mayContainStrings = strings;
                return 0;
            }

            this.i = anchor;
        }

        int code = this.ClassSetCharacter();
        if (code == Invalid)
        {
            return -1;
        }

        // A '-' that begins "--" is the set operator, not a range.
        if (this.Peek() == '-' && this.SetOperator() == 0)
        {
            // A range ends on a single character; a bracket or a class escape cannot end it.
            this.Next();
            int after = this.Peek();
            if (after == ']' || after == '[' || (after == '\\' && IsOneOf(this.PeekSecond(), "qdDwWsSpP")))
            {
                return -1;
            }

            int end = this.ClassSetCharacter();
            if (end == Invalid || end < code)
            {
                return -1;
            }

            range = true;
        }

        return 0;
    }

    /// <summary>
    /// A single character in a set: the reserved-punctuator escape the grammar adds, any other
    /// escape, or any character that is neither a syntax character nor a doubled punctuator.
    /// </summary>
    private int ClassSetCharacter()
    {
        if (!this.More())
        {
            return Invalid;
        }

        int c = this.Peek();
        if (c == '\\')
        {
            int escape = this.PeekSecond();
            if (escape < 0)
            {
                return Invalid;
            }

            if (escape == 'b')
            {
                this.Next();
                this.Next();
                return '\b';
            }

            // These reserved double punctuators may be escaped singly only inside unicode-sets
            // classes.
            if (IsOneOf(escape, "&-!#%,:;<=>@`~"))
            {
                this.Next();
                this.Next();
                return escape;
            }

            this.Next();
            return this.CharacterEscape(true);
        }

        if (IsOneOf(c, "()[]{}/-\\|"))
        {
            return Invalid;
        }

        // A doubled reserved punctuator such as "&&" or "!!" may not stand unescaped in a
        // unicode-sets class.
        if (this.PeekSecond() == c && IsOneOf(c, "&!#$%*+,.:;<=>?@^`~"))
        {
            return Invalid;
        }

        this.Next();
        return c;
    }

    /// <summary>
    /// A <c>\q{a|b}</c> string alternation. Any alternative that is not exactly one character makes
    /// the class one that may contain strings.
    /// </summary>
    private bool ClassStringDisjunction(out bool mayContainStrings)
    {
        mayContainStrings = false;
        if (!this.Eat('{'))
        {
            return false;
        }

        int size = 0;
        while (true)
        {
            if (!this.More())
            {
                return false;
            }

            int c = this.Peek();
            if (c == '|' || c == '}')
            {
                this.Next();
                // Both an empty alternative and one of two or more characters count as strings, so
                // "\q{}" makes the class one that may contain strings.
                if (size != 1)
                {
                    mayContainStrings = true;
                }

                size = 0;
                if (c == '}')
                {
                    return true;
                }
            }
            else
            {
                if (this.ClassSetCharacter() == Invalid)
                {
                    return false;
                }

                size++;
            }
        }
    }

    private ref struct IntStack
    {
        private Span<int> items;
        private int[] rented;

        /// <summary>
        /// Backs it with <paramref name="initial"/>; storage beyond that is rented only when the
        /// stack outgrows it.
        /// </summary>
        public IntStack(Span<int> initial)
        {
            this.items = initial;
            this.rented = null;
            this.Count = 0;
        }

        public int Count { get; set; }

        public readonly ref int this[int index] => ref this.items[index];

        public void Push(int value)
        {
            // The initial span is scratch, so it is never returned. Only a rented array goes back
            // to the pool when the stack grows again or is disposed.
            if (this.Count == this.items.Length)
            {
                this.Grow();
            }

            this.items[this.Count++] = value;
        }

        public int Pop() => this.items[--this.Count];

        public void Dispose()
        {
            if (this.rented is not null)
            {
                ArrayPool<int>.Shared.Return(this.rented);
                this.rented = null;
            }
        }

        private void Grow()
        {
            // Storage at least doubles, with 16 as the floor when the initial span is empty.
            int[] bigger = ArrayPool<int>.Shared.Rent(Math.Max(16, this.items.Length * 2));
            this.items[..this.Count].CopyTo(bigger);
            if (this.rented is not null)
            {
                ArrayPool<int>.Shared.Return(this.rented);
            }

            this.rented = bigger;
            this.items = bigger;
        }
    }
}
