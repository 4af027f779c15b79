/*
 * Checks matching through the public Regex API on strings, spans and UTF-8 bytes: IsMatch and
 * Count with start offsets and empty matches, Match and Matches with numbered and named groups,
 * pattern features against their JavaScript results, and EnumerateMatches and TryMatch filling a
 * capture span that the caller supplies.
 */
using System.Text;
using Corvus.Ecma262.RegularExpressions;

namespace Tests.Regex;

using Regex = Corvus.Ecma262.RegularExpressions.Regex;

public class MatchTests
{
    [Fact]
    public void IsMatchAndCountOnEveryInput()
    {
        var regex = new Regex(@"\d+");

        Assert.True(regex.IsMatch("ab12cd345"));
        Assert.False(regex.IsMatch("abcd".AsSpan()));
        Assert.True(regex.IsMatch("ab12"u8));
        Assert.True(regex.IsMatch("ab12", 3));
        // From offset 2 of "12ab" no digit is left, and the digits before the start do not count.
        Assert.False(regex.IsMatch("12ab", 2));
        Assert.False(regex.IsMatch("12ab"u8, 2));
        // A start past the end of "ab" throws rather than returning false.
        Assert.Throws<ArgumentOutOfRangeException>(() => regex.IsMatch("ab", 3));
        Assert.Equal(2, regex.Count("ab12cd345"));
        Assert.Equal(2, regex.Count("ab12cd345"u8));
        // Worked: "a*" on "ab" matches "a" at 0, then an empty match at 1 and another at 2.
        Assert.Equal(3, new Regex("a*").Count("ab"));
        // An empty match steps on a code point with u, a UTF-16 unit without.
        Assert.Equal((2, 3), (new Regex("", "u").Count("😀"), new Regex("").Count("😀")));
        // UTF-8 input gives the same counts as UTF-16: 2 with u, 3 without.
        Assert.Equal((2, 3), (new Regex("", "u").Count("😀"u8), new Regex("").Count("😀"u8)));

        // Sticky matches only where the search starts.
        var sticky = new Regex("b", "y");
        Assert.False(sticky.IsMatch("ab"));
        Assert.True(sticky.IsMatch("ab", 1));
        Assert.True(sticky.IsMatch("ab"u8, 1));
        Assert.True(Regex.IsMatch("AB", "b", RegexFlags.IgnoreCase));
    }

    [Fact]
    public void MatchesHaveNumberedAndNamedGroupsWithIndices()
    {
        // Groups are numbered in order: year is 1, the unnamed group is 2 and day is 3.
        var regex = new Regex(@"(?<year>\d{4})-(\d{2})(?:-(?<day>\d{2}))?", "dg");
        var matches = regex.Matches("on 2024-03 and 2025-01-09");

        Assert.Equal(2, matches.Count);
        var first = matches[0];
        Assert.Equal((3, 7, "2024-03"), (first.Index, first.Length, first.Value));
        Assert.Equal((3, "2024"), (first.Groups["year"].Index, first.Groups["year"].Value));
        Assert.Equal((8, "03"), (first.Groups[2].Index, first.Groups[2].Value));
        Assert.False(first.Groups["day"].Success);
        // An unknown name gives a failed group rather than an exception.
        Assert.False(first.Groups["nope"].Success);
        // Worked: the second match starts at 15, so the "09" of "2025-01-09" begins at 23.
        Assert.Equal((23, "09"), (matches[1].Groups["day"].Index, matches[1].Groups[3].Value));
        // There are four groups: the whole match and the three in the pattern.
        Assert.Equal(4, first.Groups.Count);
        Assert.Equal(["year", "day"], regex.GetGroupNames());
        Assert.Equal((1, 3, -1), (regex.GroupNumberFromName("year"), regex.GroupNumberFromName("day"), regex.GroupNumberFromName("x")));
        // The unnamed group's name is its number as text.
        Assert.Equal(("year", "2", "day"), (regex.GroupNameFromNumber(1), regex.GroupNameFromNumber(2), regex.GroupNameFromNumber(3)));
        Assert.False(regex.Match("none").Success);
        // Starting at 10 passes the first match and leaves the second.
        Assert.Equal("2025-01-09", regex.Match("on 2024-03 and 2025-01-09", 10).Value);
    }

    /// <summary>
    /// An expected null means no match. Without u, ß, ẞ and U+212A keep their own case in
    /// Canonicalize, and "." covers only one UTF-16 unit of 😀, so those cases fail. With v, classes
    /// allow difference, intersection and string sets.
    /// </summary>
    [Theory]
    [InlineData(@"(\w)\1", "", "abccd", "cc")]
    [InlineData(@"(?<q>['""]).*?\k<q>", "", "say \"hi\" 'x'", "\"hi\"")]
    [InlineData(@"(?<=\$)\d+(?!\.)", "", "€3 $45.6 $78", "4")]
    [InlineData(@"(?<!\$)\b\d+", "", "$12 34", "34")]
    [InlineData("ß", "iu", "ẞ", "ẞ")]
    [InlineData("ß", "i", "ẞ", null)]
    [InlineData("k", "iu", "\u212A", "\u212A")]
    [InlineData("k", "i", "\u212A", null)]
    [InlineData("^b$", "m", "a\nb", "b")]
    [InlineData("^b$", "", "a\nb", null)]
    [InlineData("a.b", "", "a\nb", null)]
    [InlineData("a.b", "s", "a\nb", "a\nb")]
    [InlineData("^.$", "u", "😀", "😀")]
    [InlineData("^.$", "", "😀", null)]
    [InlineData("^[😀]$", "u", "😀", "😀")]
    [InlineData(@"^[\p{L}--[a-z]]+$", "v", "ÀB", "ÀB")]
    [InlineData(@"^[\p{L}--[a-z]]+$", "v", "Ab", null)]
    [InlineData(@"[\w&&\d]", "v", "ab3", "3")]
    [InlineData(@"[\q{}a]", "v", "a", "a")]
    [InlineData(@"\p{RGI_Emoji}", "v", "x🇫🇷y", "🇫🇷")]
    [InlineData(@"^[\p{RGI_Emoji_Flag_Sequence}a]$", "v", "🇫🇷", "🇫🇷")]
    public void PatternFeaturesMatchAsJavaScript(string pattern, string flags, string input, string? expected)
    {
        var match = new Regex(pattern, flags).Match(input);

        Assert.Equal(expected, match.Success ? match.Value : null);
    }

    [Fact]
    public void EnumerateMatchesAndTryMatchFillCaptures()
    {
        var regex = new Regex(@"é(?<n>\d)", "u");
        const string text = "xé1 é22 😀é3";
        // The span holds group 0 and group n; each match found writes its captures into it.
        Span<ValueCapture> captures = stackalloc ValueCapture[regex.GroupCount + 1];

        var found = new List<(int, int, int)>();
        foreach (var match in regex.EnumerateMatches(text, captures))
        {
            found.Add((match.Index, match.Length, captures[1].Index));
        }

        // Worked: "xé1 é22 😀é3" gives matches at 1, 4 and 10, since 😀 takes units 8 and 9, and
        // each digit sits one unit after its é.
        Assert.Equal([(1, 2, 2), (4, 2, 5), (10, 2, 11)], found);

        found.Clear();
        foreach (var match in regex.EnumerateMatches(Encoding.UTF8.GetBytes(text), captures))
        {
            found.Add((match.Index, match.Length, captures[1].Index));
        }

        // In UTF-8, é is two bytes and 😀 is four, so the same matches sit at 1, 5 and 14, each 3
        // bytes long.
        Assert.Equal([(1, 3, 3), (5, 3, 7), (14, 3, 16)], found);

        var bounds = new List<ValueMatch>();
        foreach (var match in regex.EnumerateMatches(text, 2))
        {
            bounds.Add(match);
        }

        // Starting at 2 passes the match at 1.
        Assert.Equal([4, 10], bounds.Select(m => m.Index));

        Assert.True(regex.TryMatch(text, 2, captures, out var one));
        Assert.Equal((4, 2), (one.Index, one.Length));
        Assert.Equal((5, 1, true), (captures[1].Index, captures[1].Length, captures[1].Success));
        Assert.True(regex.TryMatch("é9"u8, 0, captures, out one));
        // In the UTF-8 input "é9" the match is three bytes long and the digit starts at byte 2.
        Assert.Equal((0, 3, 2), (one.Index, one.Length, captures[1].Index));
        Assert.False(regex.TryMatch("é", 0, captures, out _));
        // A span with one slot is too small for the pattern's two groups.
        Assert.Throws<ArgumentException>(() => regex.TryMatch(text, 0, new ValueCapture[1], out _));
    }
}
