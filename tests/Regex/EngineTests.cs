/*
 * Checks the engine around matching: Unicode property data by version and edition, case folding in
 * both modes, match timeouts and the AppContext default, regexes read from a written image, and
 * runners that take over each match attempt. A runner that only calls the interpreter lets the
 * tests count its rounds. Plain is the reference: it tries a sticky regex at each position in
 * turn, and the search of an ordinary regex must find the same matches over UTF-16 and UTF-8
 * input.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Corvus.Ecma262.RegularExpressions;

namespace Tests.Regex;

using Regex = Corvus.Ecma262.RegularExpressions.Regex;

public class EngineTests
{
    /// <summary>
    /// Builds in these tests pass an infinite timeout, so none of them depends on the default set
    /// below.
    /// </summary>
    private static readonly TimeSpan Infinite = Regex.InfiniteMatchTimeout;

    /// <summary>The default timeout is read once per process, so it is set before any test runs.</summary>
    [ModuleInitializer]
    internal static void SetDefaultMatchTimeout() => AppContext.SetData("REGEX_DEFAULT_MATCH_TIMEOUT", TimeSpan.FromMinutes(5));

    /// <summary>
    /// The u flag is always on because \p{...} is a property escape only in Unicode mode.
    /// </summary>
    private static Regex Build(string pattern, RegexUnicodeVersion version, RegexEdition edition = RegexEdition.Current) =>
        new(pattern, RegexFlags.Unicode, Infinite, edition, version);

    [Fact]
    public void PropertiesFollowTheUnicodeVersionAndEdition()
    {
        // U+10940 (Sidetic) is in 17 but not 13; U+0558 (Armenian) is new in 18.
        RegexUnicodeVersion[] versions = [RegexUnicodeVersion.V13, RegexUnicodeVersion.V17, RegexUnicodeVersion.V18, RegexUnicodeVersion.Default, RegexUnicodeVersion.Latest];
        // Default finds the letter as V17 does, which agrees with the default version asserted
        // below.
        Assert.Equal([false, true, true, true, true], versions.Select(v => Build(@"^\p{L}$", v).IsMatch("\U00010940")));
        // Only V18 and Latest take U+0558 as a letter, so Latest is at least 18 while Default
        // stays below it.
        Assert.Equal([false, false, true, false, true], versions.Select(v => Build(@"^\p{L}$", v).IsMatch("\u0558")));
        Assert.Equal(RegexUnicodeVersion.V17, new Regex("a").UnicodeVersion);
        Assert.Throws<ArgumentOutOfRangeException>(() => Build("a", (RegexUnicodeVersion)16));

        Assert.True(Build(@"\p{sc=Yezidi}", RegexUnicodeVersion.V13).IsMatch("\U00010E80"));
        // The Es2020 edition refuses the script name under V17; offset 3 points just after "\p{",
        // at the property name.
        Assert.Equal(3, Assert.Throws<RegexParseException>(() => Build(@"\p{sc=Yezidi}", RegexUnicodeVersion.V17, RegexEdition.Es2020)).Offset);
        Assert.Throws<RegexParseException>(() => Build(@"\p{ExtPict}", RegexUnicodeVersion.V17, RegexEdition.Es2020));
        Assert.True(Build(@"\p{Extended_Pictographic}", RegexUnicodeVersion.V17, RegexEdition.Es2020).IsMatch("😀"));
        // Es2020 accepts the long name Extended_Pictographic but not the short alias ExtPict,
        // whether the pattern is built or only checked.
        Assert.False(Regex.IsValidPattern(@"\p{ExtPict}", RegexFlags.Unicode, RegexEdition.Es2020, RegexUnicodeVersion.Default));
        // The d flag (HasIndices) is refused under the Es2020 edition.
        Assert.Throws<RegexParseException>(() => new Regex("a", RegexFlags.HasIndices, Infinite, RegexEdition.Es2020, RegexUnicodeVersion.Default));
    }

    [Fact]
    public void CanonicalizeFoldsAsTheTwoModesDo()
    {
        // Without u, Canonicalize maps to upper case; with u, it maps to the simple case folding,
        // so 'a' gives 'A' and 'a'.
        Assert.Equal(('A', 'a'), ((char)CaseFolding.Canonicalize('a', false), (char)CaseFolding.Canonicalize('a', true)));
        // Without u an upper case that leaves ASCII, or is two characters, keeps the character.
        Assert.Equal((0x17F, 's'), (CaseFolding.Canonicalize(0x17F, false), CaseFolding.Canonicalize(0x17F, true)));
        // U+00DF stays itself in both modes, while U+1E9E stays itself without u but folds to
        // U+00DF with u.
        Assert.Equal((0xDF, 0xDF), (CaseFolding.Canonicalize(0xDF, false), CaseFolding.Canonicalize(0xDF, true)));
        Assert.Equal((0x1E9E, 0xDF), (CaseFolding.Canonicalize(0x1E9E, false), CaseFolding.Canonicalize(0x1E9E, true)));
        // U+212A folds to 'k' with u, even with the older V13 data.
        Assert.Equal((0x212A, 'k'), (CaseFolding.Canonicalize(0x212A, false), CaseFolding.Canonicalize(0x212A, true, RegexUnicodeVersion.V13)));
    }

    [Fact]
    public void TimeoutsStopMatchesAndTheDefaultComesFromAppContext()
    {
        // The nested quantifier with a backreference gives the search very many ways to split the
        // 40 'a's, and the input has no 'b', so the search runs until the 10 ms limit stops it.
        var regex = new Regex(@"^(a+)+\1b", RegexFlags.None, TimeSpan.FromMilliseconds(10));
        var input = new string('a', 40) + "!";

        var timedOut = Assert.Throws<RegexMatchTimeoutException>(() => regex.IsMatch(input));
        // ExceededMemory being false shows that the limit hit was time, not memory.
        Assert.Equal((@"^(a+)+\1b", TimeSpan.FromMilliseconds(10), false), (timedOut.Pattern, timedOut.MatchTimeout, timedOut.ExceededMemory));
        Assert.Throws<RegexMatchTimeoutException>(() => regex.Match(input));

        // Five minutes is the value the module initializer stored before any Regex read it.
        Assert.Equal(TimeSpan.FromMinutes(5), Regex.DefaultMatchTimeout);
        Assert.Equal(TimeSpan.FromMinutes(5), new Regex("a").MatchTimeout);
        // ReadDefaultMatchTimeout takes the raw AppContext data: null means infinite, a value that
        // is not a TimeSpan throws InvalidCastException, and zero is out of range.
        Assert.Equal(Infinite, Regex.ReadDefaultMatchTimeout(null));
        Assert.Throws<InvalidCastException>(() => Regex.ReadDefaultMatchTimeout("5s"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Regex.ReadDefaultMatchTimeout(TimeSpan.Zero));
    }

    [Fact]
    public void EveryBuildMatchesAsTheCompiledPattern()
    {
        const string pattern = @"(?<word>\p{L}+)(\d)?";
        const string text = "ab1 ça2 x";
        var flags = RegexFlags.Unicode | RegexFlags.Global;
        // The image is written for this pattern, flags, edition and Unicode version.
        var image = RegexImage.Write(pattern, flags, RegexEdition.Current, RegexUnicodeVersion.V17);
        var corrupted = (byte[])image.Clone();
        // Flipping bits in the last byte spoils the image; otherSettings differs only by lacking
        // Global.
        corrupted[^1] ^= 0x5A;
        var otherSettings = RegexImage.Write(pattern, RegexFlags.Unicode, RegexEdition.Current, RegexUnicodeVersion.V17);

        var expected = Describe(new Regex(pattern, flags));
        // Worked: in "ab1 ça2 x" the matches sit at 0, 4 and 8, and the last one, "x", has no
        // digit, so group 2 is empty after the comma.
        Assert.Equal("0:ab1=ab,1 4:ça2=ça,2 8:x=x,", expected);

        var fromImage = FromImage(image);
        Assert.True(fromImage.ReadFromImage);
        Assert.Equal(expected, Describe(fromImage));
        Assert.Equal(["word"], fromImage.GetGroupNames());
        // The same image also serves UTF-8 input, where the same three matches are counted.
        Assert.Equal(3, fromImage.Count(Encoding.UTF8.GetBytes(text)));

        // A spoiled image, one written for other flags, and bytes that are no image are all not
        // read, yet each regex still matches exactly as one built from the pattern.
        foreach (var ignored in new[] { FromImage(corrupted), FromImage(otherSettings), FromImage([1, 2, 3]) })
        {
            Assert.False(ignored.ReadFromImage);
            Assert.Equal(expected, Describe(ignored));
        }

        Assert.Equal(expected, Describe(new Regex(pattern, flags, Infinite, RegexEdition.Current, RegexUnicodeVersion.Default, RegexBuildOptions.Eager)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Regex(pattern, flags, Infinite, RegexEdition.Current, RegexUnicodeVersion.Default, (RegexBuildOptions)2));

        Regex FromImage(byte[] bytes) => new(pattern, flags, Infinite, RegexEdition.Current, RegexUnicodeVersion.Default, null, null, bytes);
        // Each match prints as index:value=word,digit, and the digit part is empty when group 2
        // took no part.
        string Describe(Regex regex) => string.Join(" ", regex.Matches(text).Select(m => $"{m.Index}:{m.Value}={m.Groups["word"].Value},{m.Groups[2].Value}"));
    }

    /// <summary>Runs every round on the interpreter, counting the rounds, or refuses every one.</summary>
    private sealed class InterpretingRunner(bool ownsSearch = false, bool refuse = false) : GeneratedRunner
    {
        /// <summary>
        /// Counts the calls of either Run overload, so tests can tell that the runner was used.
        /// </summary>
        public int Rounds;

        public override bool OwnsSearch => ownsSearch;

        public override bool Run(Corvus.Ecma262.RegularExpressions.Program p, MatchState st, ReadOnlySpan<char> input, int start, out int end)
        {
            Rounds++;
            // end is set first because a refusing runner never calls Interpret, and an out
            // parameter must be assigned on every return.
            end = -1;
            return !refuse && Matcher.Interpret<char, Utf16Encoding>(p, st, input, start, out end);
        }

        public override bool Run(Corvus.Ecma262.RegularExpressions.Program p, MatchState st, ReadOnlySpan<byte> input, int start, out int end)
        {
            Rounds++;
            end = -1;
            return !refuse && Matcher.Interpret<byte, Utf8Encoding>(p, st, input, start, out end);
        }
    }

    [Fact]
    public void AGeneratedRunnerRunsTheRounds()
    {
        var runner = new InterpretingRunner();
        var regex = new Regex(@"b+c", RegexFlags.None, Infinite, runner, runner);

        Assert.Equal((1, "bbc"), (regex.Match("abbc").Index, regex.Match("abbc").Value));
        var rounds = runner.Rounds;
        // A round count above zero shows that the match went through the runner.
        Assert.True(rounds > 0);
        Assert.True(regex.IsMatch("abbc"u8, 1));
        // The UTF-8 search from offset 1 also runs rounds, through the byte overload.
        Assert.True(runner.Rounds > rounds);

        // A runner that owns the search resumes after the last match, not inside it.
        var owning = new InterpretingRunner(ownsSearch: true);
        var found = new List<(int, int)>();
        foreach (var m in new Regex(@"(\d)(\w)", RegexFlags.None, Infinite, owning, owning).EnumerateMatches("b21bc"))
        {
            found.Add((m.Index, m.Length));
        }

        // Worked: in "b21bc" the first match is "21" at 1. Resuming at 3 leaves "bc", which has no
        // digit, while resuming at 2 would have found "1b".
        Assert.Equal([(1, 2)], found);

        var refusing = new InterpretingRunner(refuse: true);
        // A runner that refuses every round leaves no match, although the interpreter would find
        // "bbc", and rounds were still attempted.
        Assert.False(new Regex(@"b+c", RegexFlags.None, Infinite, refusing, refusing).Match("abbc").Success);
        Assert.True(refusing.Rounds > 0);
    }

    [Fact]
    public void SearchStrategiesFindWhatThePlainInterpreterFinds()
    {
        // Forty alternatives made of "w", a letter, a number and "x": "wa0x" for 0, "wz25x" for 25
        // and "wk36x" for 36, since 36 % 26 = 10 gives 'k'; some of them occur in the text.
        var words = string.Join("|", Enumerable.Range(0, 40).Select(i => $"w{(char)('a' + (i % 26))}{i}x"));
        // The text repeats four times and then ends with lines of its own for the ^ and $ cases;
        // it mixes case variants, non-ASCII letters and an emoji outside the BMP.
        var text = string.Concat(Enumerable.Repeat("Hello hello HELLOworld STRASSE straße\t x = 12 bring sing ab@cd.e ..abce cdabef wz25x wb1x7 "
            + "9wa0x é1 ñ2 ſ本 😀ing xyz-7 q9 hellohello1 HELLOHeLLo2 ab-abc-3 12kg 5lb\t123kg \u212AG4 Lb5 ", 4)) + "\nlast\nwk36x";
        (string Pattern, string Flags)[] cases =
        [
            (@"hello\w*", ""), ("hello", ""), (@"hello\d", ""), (@"hello\w*", "i"), ("hello", "i"), (@"hello\d", "i"), (@"straße\s", "iu"),
            (@"[a-z]{3}-\d", ""), (@"\w{1,3}@c", ""), (@"\s*=\s*\d+", ""), (@"[a-z]+ing\b", ""), (@"[^\s]+@[^\s]+", "u"),
            (words, ""), ("(?:" + words + ")", "i"), ("(" + words + @")\d", ""), (@"\d(?:" + words + ")", ""), (@"(?:\d{1,2}kg|\d{1,2}lb)\s", ""), (@"(?:kg|lb)\d", "iu"), ("s本|ς😀", "iu"),
            (@"(?:ab|cd)*e[fg]", ""), (@"[ab][cd]\d?", ""), (@"^\w+", ""), (@"^\w+$", "m"), (@"\p{L}\p{N}", "u"), (@"(\w)(\d)", ""), (@"\p{L}+", "u"),
        ];

        foreach (var (pattern, flags) in cases)
        {
            var regex = new Regex(pattern, flags);
            var plain = new InterpretingRunner(ownsSearch: true);
            // The reference is the same pattern made sticky and run on a runner that owns the
            // search and only interprets, so Plain decides where each attempt starts.
            var reference = new Regex(pattern, Regex.ParseFlags(flags) | RegexFlags.Sticky, Infinite, plain, plain);
            var expected = Plain(reference, text);
            var utf8 = Encoding.UTF8.GetBytes(text);

            var found = new List<(int, int)>();
            foreach (var m in regex.EnumerateMatches(text))
            {
                found.Add((m.Index, m.Length));
            }

            var foundUtf8 = new List<(int, int)>();
            foreach (var m in regex.EnumerateMatches(utf8))
            {
                // UTF-8 byte offsets are turned into UTF-16 counts so that both searches can be
                // compared with one list; é, for one, is two bytes but one unit.
                var from = Encoding.UTF8.GetCharCount(utf8, 0, m.Index);
                foundUtf8.Add((from, Encoding.UTF8.GetCharCount(utf8, m.Index, m.Length)));
            }

            // A case that found nothing could pass trivially, so each case must find at least one
            // match.
            Assert.True(expected.Count > 0, pattern);
            Assert.True(plain.Rounds > 0, pattern);
            Assert.Equal(expected, found);
            Assert.Equal(expected, foundUtf8);
            Assert.Equal(expected, regex.Matches(text).Select(m => (m.Index, m.Length)));
            Assert.Equal(expected.Count, regex.Count(text));
            Assert.Equal(expected.Count, regex.Count(utf8));
            Assert.True(regex.IsMatch(text) && regex.IsMatch(utf8), pattern);
            // The string of hyphens and a space must give none of the cases a match, in either
            // encoding.
            Assert.False(regex.IsMatch("-- --") || regex.IsMatch("-- --"u8), pattern);
        }
    }

    /// <summary>The matches a sticky search finds trying every position in turn, as a global JavaScript search does.</summary>
    private static List<(int, int)> Plain(Regex sticky, string text)
    {
        var found = new List<(int, int)>();
        // One slot per group, plus slot 0 for the whole match.
        var captures = new ValueCapture[sticky.GroupCount + 1];
        // at may reach text.Length, so an empty match at the very end is still tried.
        for (int at = 0; at <= text.Length;)
        {
            if (sticky.TryMatch(text, at, captures, out var m))
            {
                found.Add((m.Index, m.Length));
                // After a non-empty match the next attempt starts at its end; after an empty match
                // or no match, the position steps forward instead.
                if (m.Length > 0)
                {
                    at = m.Index + m.Length;
                    continue;
                }
            }

            // The step is one UTF-16 unit, or two in Unicode mode at a surrogate pair, so with u
            // an emoji such as 😀 is skipped whole.
            at += sticky.IsUnicode && at + 1 < text.Length && char.IsSurrogatePair(text[at], text[at + 1]) ? 2 : 1;
        }

        return found;
    }
}
