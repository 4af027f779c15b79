using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Corvus.Ecma262;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Counts the steps taken to read a pattern, and stops the reading of one that
/// takes too many.
/// </summary>
internal sealed class EcmaRegexWork
{
    private long steps;

    /// <summary>Starts a count; steps taken before it are not charged to it.</summary>
    public EcmaRegexWork()
    {
        // This takes and discards the Unicode lookups counted so far, so they are not charged to
        // this count.
        EcmaRegexUnicode.TakeSteps();
    }

    /// <summary>Whether the pattern is being read, as reported when the limit is reached.</summary>
    public bool Read { get; set; }

    /// <summary>The steps counted so far.</summary>
    public long Steps => this.steps;

    /// <summary>Counts <paramref name="count"/> steps, and the Unicode lookups taken since the last count.</summary>
    public void Spend(long count = 1)
    {
        // The lookups counted since the last Spend are added too, so a Unicode-heavy pattern
        // reaches the limit as well.
        this.steps += count + EcmaRegexUnicode.TakeSteps();
        if (this.steps > EcmaRegexLimits.MaxSteps)
        {
            string limit = "It takes more than " + EcmaRegexLimits.MaxSteps.ToString("N0", CultureInfo.InvariantCulture) + " steps to read.";
            // The limit text is used as both the message and Limit, and Read shows whether the
            // pattern was being read at the time.
            throw new RegexPatternTooLargeException(limit, limit, this.Read);
        }
    }
}

internal sealed class EcmaRegexNode
{
    /// <summary>
    /// The unbounded upper bound of a quantifier — the <c>Max</c> field holds a number there otherwise.
    /// </summary>
    public const int Unbounded = -1;

    /// <summary>
    /// All nodes share one empty array, so no node may write into Subs in place.
    /// </summary>
    private static readonly EcmaRegexNode[] None = [];

    /// <summary>Creates a node of the given kind, with no operands and no fold — fields are filled in before the tree is used.</summary>
    public EcmaRegexNode(EcmaRegexNodeKind kind)
    {
        this.Kind = kind;
        this.Set = [];
        this.Subs = None;
        this.Groups = [];
    }

    /// <summary>The construct this node stands for.</summary>
    public EcmaRegexNodeKind Kind { get; }

    /// <summary>The character for a literal, a backreference or a named reference.</summary>
    public int CodePoint { get; set; }

    /// <summary>The ranges of a class.</summary>
    public int[] Set { get; set; }

    /// <summary>The operands — of a sequence, an alternation, a group or a look.</summary>
    public EcmaRegexNode[] Subs { get; set; }

    /// <summary>The repeat's minimum.</summary>
    public int Min { get; set; }

    /// <summary>The repeat's maximum — <see cref="Unbounded"/> when there is none.</summary>
    public int Max { get; set; }

    /// <summary>Whether the repeat prefers to stop at the first possible count.</summary>
    public bool Lazy { get; set; }

    /// <summary>The group number of a capture.</summary>
    public int Group { get; set; }

    /// <summary>
    /// The numbers of the captures that go with this node.
    /// </summary>
    public int[] Groups { get; set; }

    /// <summary>The name of a named group or a named reference.</summary>
    public string? Name { get; set; }

    /// <summary>Whether the literal matches its simple case fold.</summary>
    public bool Fold { get; set; }

    /// <summary>The Unicode version of the fold.</summary>
    public RegexUnicodeVersion FoldVersion { get; set; }

    /// <summary>Whether a look's subpattern reads backwards.</summary>
    public bool Behind { get; set; }

    /// <summary>Whether a look asserts the subpattern does <i>not</i> match.</summary>
    public bool Negative { get; set; }
}
