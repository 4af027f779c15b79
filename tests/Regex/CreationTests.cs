/*
 * Checks how a Regex is built from a pattern and flags: flag letters and flag values give the same
 * regex, TryCreate and the IsValid methods report problems without throwing, and bad patterns, bad
 * settings and oversized patterns throw with a reason and the offset of the problem.
 */
using System.Text;
using Corvus.Ecma262.RegularExpressions;

namespace Tests.Regex;

using Regex = Corvus.Ecma262.RegularExpressions.Regex;

public class CreationTests
{
    [Fact]
    public void FlagTextAndFlagsBuildTheSameRegex()
    {
        var fromText = new Regex("a", "ysgimd");
        var fromFlags = new Regex("a", RegexFlags.Sticky | RegexFlags.DotAll | RegexFlags.Global | RegexFlags.IgnoreCase | RegexFlags.Multiline | RegexFlags.HasIndices);

        Assert.Equal(fromFlags.Flags, fromText.Flags);
        // FlagsString lists the letters in one fixed order, whatever order they were given in, so
        // "ysgimd" reads back as "dgimsy".
        Assert.Equal("dgimsy", fromText.FlagsString);
        Assert.Equal("", new Regex("a").FlagsString);
        Assert.Equal(RegexFlags.Unicode | RegexFlags.Global, Regex.ParseFlags("ug"));
        // A repeated letter is refused at its second use: in "gig" the second g sits at offset 2.
        Assert.Equal(2, Assert.Throws<RegexParseException>(() => Regex.ParseFlags("gig")).Offset);
        // An unknown letter is refused at its own offset, 1 for the x in "gx".
        Assert.Equal(1, Assert.Throws<RegexParseException>(() => new Regex("a", "gx")).Offset);
    }

    [Fact]
    public void TryCreateAndIsValidReportWithoutThrowing()
    {
        Assert.True(Regex.TryCreate(@"\d+", RegexFlags.Unicode, out var regex, out var error));
        Assert.Null(error);
        Assert.True(regex!.IsMatch("42"));
        Assert.False(Regex.TryCreate("ab(c", RegexFlags.None, out regex, out error));
        Assert.Null(regex);
        // The offset is the pattern's length, where the open group was still waiting for its ')'.
        Assert.Equal("Unterminated group at offset 4", error);

        // Annex B allows these only without u.
        Assert.True(Regex.IsValid(@"\-", RegexFlags.None));
        Assert.False(Regex.IsValid(@"\-", RegexFlags.Unicode));
        Assert.True(Regex.IsValidPattern("a{".AsSpan(), RegexFlags.None));
        Assert.False(Regex.IsValidPattern("a{".AsSpan(), RegexFlags.Unicode));
        Assert.True(Regex.IsValidPattern(@"\p{L}[é&&é]"u8, RegexFlags.UnicodeSets));
        Assert.False(Regex.IsValidPattern(@"\p{Nope}"u8, RegexFlags.Unicode));
        // Unicode and UnicodeSets together are refused, even for a pattern as plain as "a".
        Assert.False(Regex.IsValidPattern("a"u8, RegexFlags.Unicode | RegexFlags.UnicodeSets));
    }

    [Fact]
    public void BadPatternsAndSettingsAreRefused()
    {
        var unmatched = Assert.Throws<RegexParseException>(() => new Regex("a)"));
        Assert.Equal(("Unmatched ')'", 1), (unmatched.Reason, unmatched.Offset));
        // The second group named n is refused; offset 12 falls just after its closing '>'.
        Assert.Equal(12, Assert.Throws<RegexParseException>(() => new Regex("(?<n>a)(?<n>b)")).Offset);
        // The u and v letters together fail at offset 0, the start of the flag text.
        Assert.Equal(0, Assert.Throws<RegexParseException>(() => new Regex("a", "uv")).Offset);
        Assert.Throws<ArgumentOutOfRangeException>(() => new Regex("a", (RegexFlags)256));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Regex("a", RegexFlags.None, TimeSpan.Zero));

        // This is one character more than the 2,000,000 the limit names; TryCreate turns the same
        // case into false instead of an exception.
        var tooLarge = Assert.Throws<RegexPatternTooLargeException>(() => new Regex(new string('a', 2_000_001)));
        Assert.Equal("It takes more than 2,000,000 steps to read.", tooLarge.Limit);
        Assert.Throws<RegexPatternTooLargeException>(() => new Regex(new string('(', 201) + new string(')', 201)));
        Assert.False(Regex.TryCreate(new string('a', 2_000_001), RegexFlags.None, out _, out _));
    }
}
