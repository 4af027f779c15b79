/*
 * Checks that the regex class follows JavaScript replace and split rules across its string, span,
 * UTF-8 and buffer-writer overloads, and that escaping round-trips. Each test builds its own
 * Regex, so no state is shared between tests. The Pieces helper runs each EnumerateSplits case
 * through both the UTF-16 and the UTF-8 overload and requires the same substrings from each.
 */
using System.Buffers;
using System.Text;
using Corvus.Ecma262.RegularExpressions;

namespace Tests.Regex;

using Regex = Corvus.Ecma262.RegularExpressions.Regex;

public class ReplaceSplitTests
{
    [Fact]
    public void ReplacementTemplatesSubstituteAsJavaScript()
    {
        // The "g" flag replaces every run of digits; the next line, without it, stops after the
        // first run.
        Assert.Equal("a[1]b[22]c[333]", new Regex(@"\d+", "g").Replace("a1b22c333", "[$&]"));
        Assert.Equal("a[1]b22c333", new Regex(@"\d+").Replace("a1b22c333", "[$&]"));
        // The match covers all of "john smith", so $` and $' are both empty and only the literal
        // "|" follows "($)".
        Assert.Equal("smith, john ($) |", new Regex(@"(?<f>\w+) (\w+)").Replace("john smith", "$2, $<f> ($$) $`|$'"));
        // "$`" is "a" and "$'" is "c", so "b" becomes "ac" and the result is "a" + "ac" + "c".
        Assert.Equal("aacc", Regex.Replace("abc", "b", "$`$'"));
        // With one group, $0 and $2 stay literal. $10 is read as $1 followed by "0" because there
        // is no group 10, and the trailing $ stays literal.
        Assert.Equal("x$0$2-0$y", new Regex("(-)").Replace("x-y", "$0$2$10$"));
        // With "u", the empty pattern matches only at offsets 0, 1 and 3, never between the two
        // halves of the surrogate pair.
        Assert.Equal("-a-😀-", new Regex("", "gu").Replace("a😀", "-"));
        // The evaluator's text replaces each match: "1" has length 1 and "22" has length 2.
        Assert.Equal("a1b2", new Regex(@"\d+", "g").Replace("a1b22", m => m.Length.ToString()));
    }

    [Fact]
    public void ReplaceIntoSpansAndBufferWriters()
    {
        var regex = new Regex(@"é(\d)", "gu");
        Span<char> chars = stackalloc char[16];

        // "<1> <2>" needs 7 chars, so the 6-char slice below makes TryReplace return false.
        Assert.True(regex.TryReplace("é1 é2", "<$1>", chars, out var written));
        Assert.Equal("<1> <2>", chars[..written].ToString());
        Assert.False(regex.TryReplace("é1 é2", "<$1>", chars[..6], out _));

        Span<byte> bytes = stackalloc byte[16];
        // The UTF-8 output is also 7 bytes long, so the 3-byte slice fails.
        Assert.True(regex.TryReplace("é1 é2"u8, "<$1>"u8, bytes, out written));
        Assert.Equal("<1> <2>", Encoding.UTF8.GetString(bytes[..written]));
        Assert.False(regex.TryReplace("é1 é2"u8, "<$1>"u8, bytes[..3], out _));

        var charWriter = new ArrayBufferWriter<char>();
        regex.Replace("é1 é2", "[$&]", charWriter);
        Assert.Equal("[é1] [é2]", charWriter.WrittenSpan.ToString());

        var byteWriter = new ArrayBufferWriter<byte>();
        regex.Replace("é1 é2"u8, "[$&]"u8, byteWriter);
        Assert.Equal("[é1] [é2]", Encoding.UTF8.GetString(byteWriter.WrittenSpan));
    }

    [Fact]
    public void SpanAndUtf8EvaluatorsWriteEachReplacement()
    {
        var regex = new Regex(@"é(\d)", "gu");

        var charWriter = new ArrayBufferWriter<char>();
        // match.Length counts UTF-16 units, so "é1" gives 2. In the UTF-8 overload below, é takes
        // two bytes and the same match gives 3. Capture indexes are in the input's own units.
        regex.Replace("é1 é2", (input, match, captures, destination) =>
            destination.Write(("<" + input.Slice(captures[1].Index, captures[1].Length).ToString() + match.Length + ">").AsSpan()), charWriter);
        Assert.Equal("<12> <22>", charWriter.WrittenSpan.ToString());

        var byteWriter = new ArrayBufferWriter<byte>();
        regex.Replace("é1 é2"u8, (utf8, match, captures, destination) =>
        {
            destination.Write("<"u8);
            destination.Write(utf8.Slice(captures[1].Index, captures[1].Length));
            destination.Write(Encoding.UTF8.GetBytes(match.Length + ">"));
        }, byteWriter);
        Assert.Equal("<13> <23>", Encoding.UTF8.GetString(byteWriter.WrittenSpan));
    }

    [Fact]
    public void SplitInterleavesCapturesAndHonoursTheLimit()
    {
        var digit = new Regex(@"(\d)");

        // Captured separators are placed between the pieces, and the empty piece after the final
        // "3" is kept.
        Assert.Equal(["a", "1", "b", "2", "c", "3", ""], digit.Split("a1b2c3"));
        // The limit counts captures too, so 3 stops at "a", "1", "b".
        Assert.Equal(["a", "1", "b"], digit.Split("a1b2c3", 3));
        // A group that took no part in the "_" match yields null.
        Assert.Equal(["a", "-", "b", null, "c"], new Regex("(-)|_").Split("a-b_c"));
        // Empty matches at the start and end produce no empty pieces.
        Assert.Equal(["a", "b", "c"], Regex.Split("abc", "(?:)"));
        Assert.Equal(["😀", "x"], Regex.Split("😀x", "", RegexFlags.Unicode));
        Assert.Equal([""], new Regex("x").Split(""));
        // An empty input gives [""] when the pattern can't match it, but nothing when the pattern
        // matches the empty string.
        Assert.Empty(new Regex("(?:)").Split(""));
        Assert.Empty(digit.Split("a1", 0));

        // Pieces leaves out captures and returns only the text between matches.
        Assert.Equal(["a", "b", "c", ""], Pieces(digit, "a1b2c3", int.MaxValue));
        Assert.Equal(["a", "b"], Pieces(digit, "a1b2c3", 2));
        Assert.Equal(["a", "b", "", "c"], Pieces(new Regex(","), "a,b,,c", int.MaxValue));
        Assert.Equal(["a", "😀", "c"], Pieces(new Regex("(?:)", "u"), "a😀c", int.MaxValue));
        Assert.Equal([""], Pieces(new Regex("x"), "", int.MaxValue));
    }

    /// <summary>
    /// EnumerateSplits yields offsets rather than strings. For UTF-8 these are byte offsets, so the
    /// UTF-8 pieces are decoded from the byte array.
    /// </summary>
    private static List<string> Pieces(Regex regex, string input, int count)
    {
        var pieces = new List<string>();
        foreach (var piece in regex.EnumerateSplits(input, count))
        {
            pieces.Add(input.Substring(piece.Index, piece.Length));
        }

        var utf8 = Encoding.UTF8.GetBytes(input);
        var utf8Pieces = new List<string>();
        foreach (var piece in regex.EnumerateSplits(utf8, count))
        {
            utf8Pieces.Add(Encoding.UTF8.GetString(utf8, piece.Index, piece.Length));
        }

        Assert.Equal(pieces, utf8Pieces);
        return pieces;
    }

    [Fact]
    public void EscapeGivesALiteralThatUnescapeUndoes()
    {
        const string text = "a.b*c\t(d)? 1,x";
        var escaped = Regex.Escape(text);

        // Besides the metacharacters, the leading letter, the space and the comma come out as \x
        // escapes.
        Assert.Equal(@"\x61\.b\*c\t\(d\)\?\x201\x2cx", escaped);
        Assert.True(new Regex("^" + escaped + "$", "u").IsMatch(text));
        Assert.Equal(text, Regex.Unescape(escaped));
        // A lone trailing backslash is kept as it stands.
        Assert.Equal("é\\", Regex.Unescape(@"\u00e9\"));
    }
}
