using System.Buffers;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// An ECMA-262 regular expression. Surface mirrors <see cref="System.Text.RegularExpressions.Regex"/>
/// where the semantics agree, and exposes span-first, allocation-free entry points.
/// </summary>
public sealed partial class Regex
{
    /// <summary>The AppContext data key the host reads the default match timeout from.</summary>
    private const string DefaultMatchTimeoutKey = "REGEX_DEFAULT_MATCH_TIMEOUT";

    /// <summary>The default match timeout: <see cref="Timeout.InfiniteTimeSpan"/>. A caller opts into a
    /// deadline by passing one explicitly or configuring <see cref="DefaultMatchTimeout"/>.</summary>
    public static readonly TimeSpan InfiniteMatchTimeout = Timeout.InfiniteTimeSpan;

    /// <summary>The default has not been read yet while this holds <see cref="long.MinValue"/>.</summary>
    private static long defaultMatchTimeoutTicks = long.MinValue;

    private readonly Program program;
    private readonly EcmaRegexNode? root;
    private readonly bool linear;
    private readonly TimeSpan limit;
    private readonly bool unicode;
    private readonly GeneratedRunner? captureRunner;
    private Program? captureProgram;
    private Dfa? dfa;
    private bool dfaTried;
    private byte[][]? groupNamesUtf8;

    /// <param name="pattern">The ECMA-262 pattern.</param>
    public Regex(string pattern)
        : this(pattern, RegexFlags.None, DefaultMatchTimeout)
    {
    }

    public Regex(string pattern, RegexFlags flags)
        : this(pattern, flags, DefaultMatchTimeout)
    {
    }

    public Regex(string pattern, string flags)
        : this(pattern, ParseFlags(flags), DefaultMatchTimeout)
    {
    }

    public Regex(string pattern, RegexFlags flags, TimeSpan matchTimeout)
        : this(pattern, flags, matchTimeout, RegexEdition.Current, RegexUnicodeVersion.Default)
    {
    }

    public Regex(string pattern, RegexFlags flags, TimeSpan matchTimeout, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
        : this(pattern, flags, matchTimeout, edition, unicodeVersion, bounds: null, captures: null)
    {
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public Regex(string pattern, RegexFlags flags, TimeSpan matchTimeout, GeneratedRunner? bounds, GeneratedRunner? captures)
        : this(pattern, flags, matchTimeout, RegexEdition.Current, RegexUnicodeVersion.Default, bounds, captures)
    {
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public Regex(string pattern, RegexFlags flags, TimeSpan matchTimeout, RegexEdition edition, RegexUnicodeVersion unicodeVersion, GeneratedRunner? bounds, GeneratedRunner? captures)
        : this(pattern, flags, matchTimeout, edition, unicodeVersion, bounds, captures, ReadOnlySpan<byte>.Empty, RegexBuildOptions.None)
    {
    }

    public Regex(string pattern, RegexFlags flags, TimeSpan matchTimeout, RegexEdition edition, RegexUnicodeVersion unicodeVersion, RegexBuildOptions buildOptions)
        : this(pattern, flags, matchTimeout, edition, unicodeVersion, bounds: null, captures: null, ReadOnlySpan<byte>.Empty, buildOptions)
    {
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public Regex(string pattern, RegexFlags flags, TimeSpan matchTimeout, RegexEdition edition, RegexUnicodeVersion unicodeVersion, GeneratedRunner? bounds, GeneratedRunner? captures, ReadOnlySpan<byte> compiled)
        : this(pattern, flags, matchTimeout, edition, unicodeVersion, bounds, captures, compiled, RegexBuildOptions.None)
    {
    }

    private Regex(string pattern, RegexFlags flags, TimeSpan matchTimeout, RegexEdition edition, RegexUnicodeVersion unicodeVersion, GeneratedRunner? bounds, GeneratedRunner? captures, ReadOnlySpan<byte> compiled, RegexBuildOptions buildOptions)
    {
        // This is assigned before validation. CaptureProgram reads it when it builds the capture
        // program later.
        captureRunner = captures;

        if (pattern is null)
        {
            throw new ArgumentNullException(nameof(pattern));
        }

        // Validation comes before any field is set or pattern is compiled, so a bad argument
        // throws without doing compile work.
        ValidateFlags(flags);
        ValidateMatchTimeout(matchTimeout);
        ValidateEdition(flags, edition);
        ValidateBuildOptions(buildOptions);

        // Resolved before the image is read, which is checked against it.
        UnicodeVersion = UnicodeTables.Resolve(unicodeVersion);

        Pattern = pattern;
        Flags = flags;
        MatchTimeout = matchTimeout;
        Edition = edition;
        unicode = (flags & (RegexFlags.Unicode | RegexFlags.UnicodeSets)) != 0;
        // limit is TimeSpan.Zero for an infinite timeout. Every matcher call receives it as Limit.
        limit = matchTimeout == InfiniteMatchTimeout ? TimeSpan.Zero : matchTimeout;

        // A present image is the build's word for what the pattern compiles to, so the pattern is not
        // re-examined: the bytes are checked and read, the program built from them directly. An image that
        // fails any test is not trusted, and the pattern is compiled instead.
        RegexImage.Parts image = default;
        RegexImage.Ignored why = RegexImage.Ignored.None;

        // An image is read only when one is supplied. A failure is logged with its reason, and why
        // is left non-None so the pattern is compiled below.
        if (!compiled.IsEmpty && !RegexImage.TryRead(compiled, flags, edition, UnicodeVersion, out image, out why))
        {
            RegexEventSource.Log.ImageIgnored((int)why, why.ToString()!);
        }

        // why stays None both for an empty image and for one that was read successfully. The
        // IsEmpty test is what tells the two apart.
        if (!compiled.IsEmpty && why == RegexImage.Ignored.None)
        {
            // An image-built regex has no syntax tree. Any later compile from root would need it,
            // so image.Captures and image.Dfa must supply everything, and dfaTried stops Automaton
            // from building from root.
            root = null;
            linear = image.Linear;
            GroupCount = image.GroupCount;
            GroupNames = image.GroupNames;
            program = image.Bounds;
            captureProgram = image.Captures;
            // The build-supplied capture runner is attached to the capture program read from the
            // image.
            captureProgram.Runner = captures;
            dfa = image.Dfa;
            dfaTried = true;
            ReadFromImage = true;
        }
        else
        {
            (EcmaRegexParser parser, EcmaRegexNode tree, Program boundsProgram) = RegexImage.Compile(pattern, flags, edition, unicodeVersion);
            root = tree;
            // Only a pattern without backreferences is linear. Only a linear one gets a DFA in
            // Automaton.
            linear = !parser.HasBackreferences;
            GroupCount = parser.GroupCount;
            GroupNames = parser.GroupNames;
            program = boundsProgram;
        }

        // The bounds runner is attached on both paths, after program has been assigned.
        program.Runner = bounds;

        // Eager builds the DFA and both programs' automata now, so later matches do no first-use
        // compilation.
        if ((buildOptions & RegexBuildOptions.Eager) != 0)
        {
            BuildEverything();
        }
    }

    /// <summary>The pattern, exactly as supplied.</summary>
    public string Pattern { get; }

    /// <summary>Whether this regex was read from a compiled image rather than compiled from its pattern.</summary>
    internal bool ReadFromImage { get; }

    /// <summary>The flags this regex was constructed with.</summary>
    public RegexFlags Flags { get; }

    /// <summary>The ECMAScript edition this regex was constructed with.</summary>
    public RegexEdition Edition { get; }

    /// <summary>The Unicode version property escapes are matched against.</summary>
    public RegexUnicodeVersion UnicodeVersion { get; }

    /// <summary>
    /// The match timeout used when none is given: the host's <c>"REGEX_DEFAULT_MATCH_TIMEOUT"</c> AppContext
    /// data when that is a <see cref="TimeSpan"/>, otherwise <see cref="InfiniteMatchTimeout"/>.
    /// </summary>
    /// <exception cref="InvalidCastException">The data is not a <see cref="TimeSpan"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The data is outside the accepted range.</exception>
    public static TimeSpan DefaultMatchTimeout
    {
        get
        {
            // long.MinValue is the sentinel for "not read yet". A valid setting can never produce
            // it: infinite is -1 ms in ticks, and finite values are positive.
            long ticks = Volatile.Read(in defaultMatchTimeoutTicks);

            if (ticks == long.MinValue)
            {
                // Concurrent first reads may each read AppContext and write the same value. A bad
                // setting throws here on every read, because the sentinel is never replaced.
                ticks = ReadDefaultMatchTimeout(AppContext.GetData(DefaultMatchTimeoutKey)).Ticks;
                Volatile.Write(ref defaultMatchTimeoutTicks, ticks);
            }

            return TimeSpan.FromTicks(ticks);
        }
    }

    /// <summary>
    /// The per-match deadline. Expiry, or a match outgrowing its memory budget, is reported as
    /// <see cref="RegexMatchTimeoutException"/>.
    /// </summary>
    public TimeSpan MatchTimeout { get; }

    /// <summary>The highest group number, so capture slot arrays are sized from it.</summary>
    public int GroupCount { get; }

    /// <summary>The flags as their JavaScript <c>RegExp.prototype.flags</c> spelling: in canonical order,
    /// <c>d</c> before <c>g</c> before <c>i</c> before <c>m</c> before <c>s</c> before <c>u</c> before
    /// <c>v</c> before <c>y</c>, and empty when there are none.</summary>
    public string FlagsString
    {
        get
        {
            Span<char> builder = stackalloc char[8];
            int written = 0;
            // Each flag appears at most once, so eight characters are enough. Checking in this
            // order yields the canonical d, g, i, m, s, u, v, y spelling.
            if ((Flags & RegexFlags.HasIndices) != 0) builder[written++] = 'd';
            if ((Flags & RegexFlags.Global) != 0) builder[written++] = 'g';
            if ((Flags & RegexFlags.IgnoreCase) != 0) builder[written++] = 'i';
            if ((Flags & RegexFlags.Multiline) != 0) builder[written++] = 'm';
            if ((Flags & RegexFlags.DotAll) != 0) builder[written++] = 's';
            if ((Flags & RegexFlags.Unicode) != 0) builder[written++] = 'u';
            if ((Flags & RegexFlags.UnicodeSets) != 0) builder[written++] = 'v';
            if ((Flags & RegexFlags.Sticky) != 0) builder[written++] = 'y';
            return builder[..written].ToString();
        }
    }

    /// <summary>Whether the regex is matched in the Unicode mode, which is set by either Unicode flag.</summary>
    public bool IsUnicode => (Flags & (RegexFlags.Unicode | RegexFlags.UnicodeSets)) != 0;

    // ── Construction from untrusted input, when constructing can fail ──

    /// <summary>Creates a regex, reporting a malformed pattern without throwing.</summary>
    public static bool TryCreate(string pattern, RegexFlags flags, out Regex? regex, out string? error)
        => TryCreate(pattern, flags, DefaultMatchTimeout, out regex, out error);

    public static bool TryCreate(string pattern, RegexFlags flags, TimeSpan matchTimeout, out Regex? regex, out string? error)
        => TryCreate(pattern, flags, matchTimeout, RegexEdition.Current, RegexUnicodeVersion.Default, out regex, out error);

    public static bool TryCreate(string pattern, RegexFlags flags, TimeSpan matchTimeout, RegexEdition edition, RegexUnicodeVersion unicodeVersion, out Regex? regex, out string? error)
        => TryCreate(pattern, flags, matchTimeout, edition, unicodeVersion, RegexBuildOptions.None, out regex, out error);

    public static bool TryCreate(string pattern, RegexFlags flags, TimeSpan matchTimeout, RegexEdition edition, RegexUnicodeVersion unicodeVersion, RegexBuildOptions buildOptions, out Regex? regex, out string? error)
    {
        try
        {
            regex = new Regex(pattern, flags, matchTimeout, edition, unicodeVersion, buildOptions);
            error = null;
            return true;
        }
        catch (RegexParseException parseError)
        {
            regex = null;
            error = parseError.Message;
            return false;
        }
        catch (RegexPatternTooLargeException tooLarge)
        {
            regex = null;
            error = tooLarge.Message;
            return false;
        }
    }

    /// <summary>Whether a regex can be created from the pattern.</summary>
    public static bool IsValid(string pattern, RegexFlags flags)
        => TryCreate(pattern, flags, out _, out _);

    public static bool IsValid(string pattern, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
        => TryCreate(pattern, flags, InfiniteMatchTimeout, edition, unicodeVersion, out _, out _);

    /// <summary>Whether <paramref name="pattern"/> is a legal ECMAScript regular expression under these
    /// flags, decided the same way the parser decides it.</summary>
    public static bool IsValidPattern(ReadOnlySpan<char> pattern, RegexFlags flags)
        => IsValidPattern(pattern, flags, RegexEdition.Current, RegexUnicodeVersion.Default);

    public static bool IsValidPattern(ReadOnlySpan<char> pattern, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
        => AreValidSettings(flags, edition, unicodeVersion)
            && EcmaRegexValidator.IsValid(pattern, (flags & RegexFlags.Unicode) != 0, (flags & RegexFlags.UnicodeSets) != 0, edition, unicodeVersion);

    /// <summary>Whether <paramref name="utf8Pattern"/>'s UTF-8 bytes are a legal regular expression under
    /// these flags, decided the same way the parser decides it.</summary>
    public static bool IsValidPattern(ReadOnlySpan<byte> utf8Pattern, RegexFlags flags)
        => IsValidPattern(utf8Pattern, flags, RegexEdition.Current, RegexUnicodeVersion.Default);

    public static bool IsValidPattern(ReadOnlySpan<byte> utf8Pattern, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
        => AreValidSettings(flags, edition, unicodeVersion)
            && EcmaRegexValidator.IsValid(utf8Pattern, (flags & RegexFlags.Unicode) != 0, (flags & RegexFlags.UnicodeSets) != 0, edition, unicodeVersion);

    /// <summary>Whether the flags, edition and Unicode version are ones the constructor accepts, so a
    /// setting it would reject is reported not valid instead of throwing.</summary>
    private static bool AreValidSettings(RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
        => (flags & ~(RegexFlags.HasIndices | RegexFlags.Global | RegexFlags.IgnoreCase | RegexFlags.Multiline | RegexFlags.DotAll | RegexFlags.Unicode | RegexFlags.UnicodeSets | RegexFlags.Sticky)) == 0
            && (flags & (RegexFlags.Unicode | RegexFlags.UnicodeSets)) != (RegexFlags.Unicode | RegexFlags.UnicodeSets)
            && edition is RegexEdition.Es2020 or RegexEdition.Current
            && (edition != RegexEdition.Es2020 || (flags & (RegexFlags.HasIndices | RegexFlags.UnicodeSets)) == 0)
            && unicodeVersion is RegexUnicodeVersion.Default or RegexUnicodeVersion.V13 or RegexUnicodeVersion.V17 or RegexUnicodeVersion.V18 or RegexUnicodeVersion.Latest;

    private static void ValidateBuildOptions(RegexBuildOptions buildOptions)
    {
        if ((buildOptions & ~RegexBuildOptions.Eager) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(buildOptions), buildOptions, "The build options are not RegexBuildOptions.");
        }
    }

    /// <summary>An unknown edition is an argument error; flags the ES2020 edition does not know are a
    /// parse error.</summary>
    private static void ValidateEdition(RegexFlags flags, RegexEdition edition)
    {
        if (edition is not (RegexEdition.Es2020 or RegexEdition.Current))
        {
            throw new ArgumentOutOfRangeException(nameof(edition));
        }

        // hasIndices and unicodeSets did not exist in ES2020, so asking for them there fails like
        // an invalid flag string.
        if (edition == RegexEdition.Es2020 && (flags & (RegexFlags.HasIndices | RegexFlags.UnicodeSets)) != 0)
        {
            throw new RegexParseException("Invalid regular expression flags", 0);
        }
    }

    /// <summary>Interprets AppContext data as a default match timeout.</summary>
    internal static TimeSpan ReadDefaultMatchTimeout(object? data)
    {
        if (data is null)
        {
            return Regex.InfiniteMatchTimeout;
        }

        if (data is not TimeSpan timeout)
        {
            // A present value of another type is an error, not a fall back to infinite. Only
            // absent data means infinite.
            throw new InvalidCastException($"The AppContext data '{DefaultMatchTimeoutKey}' is a {data.GetType()}, not a TimeSpan.");
        }

        // A finite timeout must be positive and at most int.MaxValue - 1 milliseconds. Infinite is
        // accepted as the one exception to that range.
        if (timeout != Regex.InfiniteMatchTimeout
            && (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue - 1))
        {
            throw new ArgumentOutOfRangeException(DefaultMatchTimeoutKey, timeout, "The AppContext data is not a valid match timeout.");
        }

        return timeout;
    }

    /// <summary>A zero or negative timeout is not an infinite one by another name: it would have nothing to measure.</summary>
    private static void ValidateMatchTimeout(TimeSpan matchTimeout)
    {
        // This is the same range rule applied to the AppContext default.
        if (matchTimeout != InfiniteMatchTimeout && (matchTimeout <= TimeSpan.Zero || matchTimeout.TotalMilliseconds > int.MaxValue - 1))
        {
            throw new ArgumentOutOfRangeException(nameof(matchTimeout));
        }
    }

    /// <summary>A <paramref name="startAt"/> outside the input is an argument error, not "no match here".</summary>
    private static void ValidateStart(int length, int startAt)
    {
        // The unsigned comparison rejects a negative start and one past the end in a single test.
        // startAt equal to length is allowed and means an empty tail.
        if ((uint)startAt > (uint)length)
        {
            throw new ArgumentOutOfRangeException(nameof(startAt));
        }
    }

    /// <summary>The compiled programs, for the build-time emitter.</summary>
    internal (Program Bounds, Program Captures) Programs() => (program, CaptureProgram());

    /// <summary>Raised when a match is abandoned rather than completed. A deadline and a memory cap are
    /// different facts, so the exception says which one stopped the match.</summary>
    private RegexMatchTimeoutException Abandoned(MatchStop stop)
        => new(Pattern, MatchTimeout, stop == MatchStop.Memory);

    /// <summary>Force everything match-time work would otherwise build during a match: the DFA, the
    /// bounds program's automata, and the capture program's.</summary>
    private void BuildEverything()
    {
        Automaton();
        program.Automata();
        CaptureProgram().Automata();
    }

    /// <summary>The capture-producing program, compiled on first use unless the build supplied it.</summary>
    private Program CaptureProgram()
    {
        // Concurrent first callers may each compile a program. CompareExchange keeps the first one
        // stored, and every caller then returns that stored instance.
        Program result = captureProgram;

        if (result is null)
        {
            // The compile runs under DeepStack, because a deeply nested pattern can recurse
            // deeply. The final true argument marks this as the capture-producing compile, unlike
            // the bounds program.
            result = DeepStack.Run(Pattern, (Flags & RegexFlags.UnicodeSets) != 0, () => Compiler.Compile(root!, unicode, GroupCount, true));
            // The runner is set before publishing, so no thread sees the shared program without
            // it.
            result.Runner = captureRunner;
            Interlocked.CompareExchange(ref captureProgram, result, null);
            result = captureProgram;
        }

        return result;
    }

    /// <summary>The full DFA, built on first use for a pattern without backreferences, or read from an image.</summary>
    private Dfa? Automaton()
    {
        // A non-linear pattern sets dfaTried without building anything, so dfa stays null and
        // callers fall back to the interpreter.
        if (!dfaTried)
        {
            if (linear)
            {
                Dfa built = DeepStack.Run(Pattern, (Flags & RegexFlags.UnicodeSets) != 0, () => Dfa.Build(root!));
                // A DFA built by a racing thread is discarded if another was stored first.
                Interlocked.CompareExchange(ref dfa, built, null);
            }

            dfaTried = true;
        }

        return dfa;
    }

    internal List<KeyValuePair<string, int[]>> GroupNames { get; }

    // ── Static convenience, for the one-off case ──

    public static bool IsMatch(string input, string pattern)
        => new Regex(pattern).IsMatch(input);

    public static bool IsMatch(string input, string pattern, RegexFlags flags)
        => new Regex(pattern, flags).IsMatch(input);

    // ── Span-first, allocation-free surface ──

    /// <summary>
    /// Whether the pattern matches anywhere in <paramref name="input"/>. The fast path scans directly,
    /// without searching for a match's start.
    /// </summary>
    public bool IsMatch(ReadOnlySpan<char> input)
        => IsMatch(input, 0);

    /// <summary>
    /// Whether the pattern matches anywhere in <paramref name="input"/>. The fast path scans directly,
    /// without searching for a match's start.
    /// </summary>
    public bool IsMatch(string input)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        return IsMatch(input.AsSpan(), 0);
    }

    /// <summary>
    /// Whether the pattern matches at or after <paramref name="startAt"/>.
    /// </summary>
    public bool IsMatch(string input, int startAt)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        return IsMatch(input.AsSpan(), startAt);
    }

    /// <summary>
    /// Allocation-free span entry point: whether the pattern matches at or after
    /// <paramref name="startAt"/>.
    /// </summary>
    public bool IsMatch(ReadOnlySpan<char> input, int startAt)
    {
        ValidateStart(input.Length, startAt);
        startAt = Normalize(input, startAt);
        bool sticky = (Flags & RegexFlags.Sticky) != 0;

        // The DFA only answers whether any match exists from 0. A later start or a sticky regex
        // needs the interpreter's anchored search.
        if (startAt == 0 && !sticky)
        {
            // A plain whole-input test is a single DFA scan; where the DFA bails, the interpreter decides.
            Dfa? scan = Automaton();

            if (scan is not null)
            {
                DfaResult verdict = scan.IsMatch<char, Utf16Encoding>(input);
                // Bail means the DFA gave up, so the interpreter decides. Any other result is
                // final.
                if (verdict != DfaResult.Bail) return verdict == DfaResult.Match;
            }
        }

        bool ok = Matcher.IsMatch<char, Utf16Encoding>(program, input, startAt, sticky, Limit, out MatchStop stop);
        // Running out of time or memory throws rather than returning false, so false always means
        // no match.
        if (stop != MatchStop.None) throw Abandoned(stop);
        return ok;
    }

    /// <summary>Allocation-free span entry point, UTF-8 input.</summary>
    public bool IsMatch(ReadOnlySpan<byte> utf8) { Utf8Check.Check(utf8, nameof(utf8)); return IsMatchUnchecked(utf8); }

    /// <summary>Allocation-free span entry point, UTF-8 input, without checking that the input is valid UTF-8.</summary>
    public bool IsMatchUnchecked(ReadOnlySpan<byte> utf8)
        => IsMatchUnchecked(utf8, 0);

    /// <summary>Allocation-free span entry point, UTF-8 input: whether the pattern matches at or after
    /// <paramref name="startAt"/>.</summary>
    public bool IsMatch(ReadOnlySpan<byte> utf8, int startAt) { Utf8Check.Check(utf8, nameof(utf8)); return IsMatchUnchecked(utf8, startAt); }

    /// <summary>
    /// Allocation-free span entry point, UTF-8 input, without checking that the input is valid UTF-8: whether
    /// the pattern matches at or after <paramref name="startAt"/>.
    /// </summary>
    public bool IsMatchUnchecked(ReadOnlySpan<byte> utf8, int startAt)
    {
        ValidateStart(utf8.Length, startAt);
        startAt = Normalize(utf8, startAt);
        bool sticky = (Flags & RegexFlags.Sticky) != 0;

        if (startAt == 0 && !sticky)
        {
            Dfa? scan = Automaton();

            if (scan is not null)
            {
                DfaResult verdict = scan.IsMatch<byte, Utf8Encoding>(utf8);
                if (verdict != DfaResult.Bail) return verdict == DfaResult.Match;
            }
        }

        bool ok = Matcher.IsMatch<byte, Utf8Encoding>(program, utf8, startAt, sticky, Limit, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        return ok;
    }

    /// <summary>The pattern.</summary>
    public override string ToString() => Pattern;

    /// <summary>Parses a JavaScript flag string; an unknown or repeated character is an error.</summary>
    public static RegexFlags ParseFlags(string flags)
    {
        if (flags is null)
        {
            throw new ArgumentNullException(nameof(flags));
        }

        RegexFlags result = RegexFlags.None;

        for (int i = 0; i < flags.Length; i++)
        {
            RegexFlags flag = flags[i] switch
            {
                'd' => RegexFlags.HasIndices,
                'g' => RegexFlags.Global,
                'i' => RegexFlags.IgnoreCase,
                'm' => RegexFlags.Multiline,
                's' => RegexFlags.DotAll,
                'u' => RegexFlags.Unicode,
                'v' => RegexFlags.UnicodeSets,
                'y' => RegexFlags.Sticky,
                _ => throw new RegexParseException("Invalid regular expression flags", i),
            };

            // A repeated flag is an error at the position of its second occurrence. For "gig" the
            // error is at index 2.
            if ((result & flag) != 0)
            {
                throw new RegexParseException("Invalid regular expression flags", i);
            }

            result |= flag;
        }

        return result;
    }
    private TimeSpan Limit => limit;

    /// <summary><c>u</c> and <c>v</c> together are a parse error; any bit outside the eight
    /// defined ECMAScript flags is rejected too (an <see cref="RegexFlags"/> is a bit set, and a caller may
    /// pass one built any way, so the check cannot assume it came from <see cref="ParseFlags"/>).</summary>
    private static void ValidateFlags(RegexFlags flags)
    {
        if ((flags & ~(RegexFlags.HasIndices | RegexFlags.Global | RegexFlags.IgnoreCase | RegexFlags.Multiline | RegexFlags.DotAll | RegexFlags.Unicode | RegexFlags.UnicodeSets | RegexFlags.Sticky)) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(flags));
        }

        // u and v together are a parse error, reported at position 0, not an argument error.
        if ((flags & (RegexFlags.Unicode | RegexFlags.UnicodeSets)) == (RegexFlags.Unicode | RegexFlags.UnicodeSets))
        {
            throw new RegexParseException("Invalid regular expression flags", 0);
        }
    }

    /// <summary>Static one-off entry points, so a call site that moved from
    /// <c>RegularExpressions.Regex.Match(input, pattern)</c> keeps its shape.</summary>
    public static Match Match(string input, string pattern)
        => new Regex(pattern).Match(input);

    public static Match Match(string input, string pattern, RegexFlags flags)
        => new Regex(pattern, flags).Match(input);

    public static MatchCollection Matches(string input, string pattern, RegexFlags flags = RegexFlags.None)
        => new Regex(pattern, flags).Matches(input);

    public static string Replace(string input, string pattern, string replacement, RegexFlags flags = RegexFlags.None)
        => new Regex(pattern, flags).Replace(input, replacement);

    public static string[] Split(string input, string pattern, RegexFlags flags = RegexFlags.None)
        => new Regex(pattern, flags).Split(input);

    /// <summary>
    /// Escapes a string for use as a literal in a pattern: syntax characters take a backslash, tab, line feed,
    /// vertical tab, form feed and carriage return their letter escapes, and a leading letter or digit, the
    /// other punctuation, white space, line terminators and lone surrogates a hex escape.
    /// </summary>
    public static string Escape(string text)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        var builder = new StringBuilder(text.Length + 8);

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];

            // A leading letter or digit is hex-escaped, so the escaped text cannot merge with a
            // preceding escape such as \1 or \c. For example "a1" becomes "\x611".
            if (i == 0 && ch is (>= '0' and <= '9') or (>= 'a' and <= 'z') or (>= 'A' and <= 'Z'))
            {
                builder.Append("\\x").Append(((int)ch).ToString("x2", CultureInfo.InvariantCulture));
                continue;
            }

            // Syntax characters take a plain backslash. For example "a.b" gives "\x61\.b".
            if ("^$\\.*+?()[]{}|/".IndexOf(ch) >= 0)
            {
                builder.Append('\\').Append(ch);
                continue;
            }

            switch (ch)
            {
                case '\t': builder.Append("\\t"); continue;
                case '\n': builder.Append("\\n"); continue;
                case '\v': builder.Append("\\v"); continue;
                case '\f': builder.Append("\\f"); continue;
                case '\r': builder.Append("\\r"); continue;
            }

            // A valid UTF-16 surrogate pair is copied verbatim; a lone surrogate is escaped below.
            if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                builder.Append(ch).Append(text[i + 1]);
                i++;
            }
            else if (",-=<>#&!%:;@~'`\"".IndexOf(ch) >= 0 || IsWhiteSpaceOrLineTerminator(ch) || char.IsSurrogate(ch))
            {
                if (ch <= '\xFF')
                {
                    builder.Append("\\x");
                    builder.Append(((int)ch).ToString("x2", CultureInfo.InvariantCulture));
                }
                else
                {
                    builder.Append("\\u");
                    builder.Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                }
            }
            else
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    private static bool IsWhiteSpaceOrLineTerminator(char c)
        => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or '\u1680' or (>= '\u2000' and <= '\u200A') or '\u2028' or '\u2029' or '\u202f' or '\u205f' or '\u3000' or '\uFEFF';

    /// <summary>
    /// Undoes <see cref="Escape(string)"/>'s escaping: every <c>\t</c>, <c>\n</c>, <c>\v</c>, <c>\f</c>,
    /// <c>\r</c>, <c>\x<i>hh</i></c> and <c>\u<i>hhhh</i></c> is decoded to the character it denotes, and
    /// a backslash before any other character is dropped, the character kept. A lone trailing backslash is
    /// copied verbatim.
    /// </summary>
    public static string Unescape(string pattern)
    {
        if (pattern is null)
        {
            throw new ArgumentNullException(nameof(pattern));
        }

        var result = new StringBuilder(pattern.Length);

        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];

            // A backslash as the last character has nothing after it, so it is copied verbatim.
            if (c != '\\' || i + 1 >= pattern.Length)
            {
                result.Append(c);
                continue;
            }

            char next = pattern[++i];

            switch (next)
            {
                case 't': result.Append('\t'); continue;
                case 'n': result.Append('\n'); continue;
                case 'v': result.Append('\v'); continue;
                case 'f': result.Append('\f'); continue;
                case 'r': result.Append('\r'); continue;
                // The guard needs two hex digits after the 'x', at i + 1 and i + 2. When they are
                // missing or not hex, the default case runs and only the 'x' is kept.
                case 'x' when i + 2 < pattern.Length && TryHex(pattern, i + 1, 2, out int codeByte):
                    result.Append((char)codeByte);
                    i += 2;
                    continue;
                case 'u' when i + 4 < pattern.Length && TryHex(pattern, i + 1, 4, out int codeUnit):
                    result.Append((char)codeUnit);
                    i += 4;
                    continue;
                default:
                    result.Append(next);
                    continue;
            }
        }

        return result.ToString();
    }
    public Match Match(string input)
        => Match(input, 0);

    /// <summary>Matches starting at an exact position, which is how the string iteration protocols resume:
    /// <c>Symbol.matchAll</c>, <c>Symbol.replace</c>, <c>Symbol.split</c>.</summary>
    public Match Match(string input, int startAt)
    {
        // A null input throws before the start is checked, and startAt may equal input.Length.
        ValidateStart(input is null ? throw new ArgumentNullException(nameof(input)) : input.Length, startAt);
        return MatchAt(input, Normalize(input.AsSpan(), startAt));
    }

    public MatchCollection Matches(string input)
        => Matches(input, 0);

    /// <summary>Every occurrence from <paramref name="startAt"/> on, each searched for from where the
    /// previous one ended.</summary>
    public MatchCollection Matches(string input, int startAt)
        => new MatchCollection(Match(input, startAt));

    /// <summary>Counts every occurrence, scanning in place with no result structure.</summary>
    public int Count(string input)
        => input is null ? throw new ArgumentNullException(nameof(input)) : Count(input.AsSpan());

    /// <summary>Allocation-free count.</summary>
    public int Count(ReadOnlySpan<char> input)
    {
        // A pattern whose bounds need no match state or cursor is counted by a direct scan. All
        // others go through the full enumerator.
        if (BoundsWithoutState)
        {
            return CountSimple(input);
        }

        int count = 0;

        foreach (ValueMatch match in EnumerateMatches(input))
        {
            count++;
        }

        return count;
    }

    /// <summary>Allocation-free count, UTF-8 input.</summary>
    public int Count(ReadOnlySpan<byte> utf8) { Utf8Check.Check(utf8, nameof(utf8)); return CountUnchecked(utf8); }

    /// <summary>Allocation-free count, UTF-8 input, without checking that the input is valid UTF-8.</summary>
    public int CountUnchecked(ReadOnlySpan<byte> utf8)
    {
        if (BoundsWithoutState)
        {
            return CountSimple(utf8);
        }

        int count = 0;

        foreach (ValueMatch match in EnumerateMatchesUnchecked(utf8))
        {
            count++;
        }

        return count;
    }
    /// <summary>Every occurrence, visited in place.</summary>
    public ValueMatchEnumerator EnumerateMatches(ReadOnlySpan<char> input)
        => new(this, input, 0);

    /// <summary>Every occurrence from <paramref name="startAt"/> on, each only from where the previous one
    /// ended — what the string-iteration protocols resume with at exact positions.</summary>
    public ValueMatchEnumerator EnumerateMatches(ReadOnlySpan<char> input, int startAt)
    {
        ValidateStart(input.Length, startAt);
        return new ValueMatchEnumerator(this, input, Normalize(input, startAt));
    }

    /// <summary>Allocation-free span entry point, UTF-8 input.</summary>
    public Utf8ValueMatchEnumerator EnumerateMatches(ReadOnlySpan<byte> utf8) { Utf8Check.Check(utf8, nameof(utf8)); return EnumerateMatchesUnchecked(utf8); }

    /// <summary>Allocation-free span entry point, UTF-8 input, without checking that the input is valid UTF-8.</summary>
    public Utf8ValueMatchEnumerator EnumerateMatchesUnchecked(ReadOnlySpan<byte> utf8)
        => new(this, utf8, 0);

    /// <summary>Allocation-free span entry point, UTF-8 input: every occurrence from
    /// <paramref name="startAt"/> on.</summary>
    public Utf8ValueMatchEnumerator EnumerateMatches(ReadOnlySpan<byte> utf8, int startAt) { Utf8Check.Check(utf8, nameof(utf8)); return EnumerateMatchesUnchecked(utf8, startAt); }

    /// <summary>
    /// Allocation-free span entry point, UTF-8 input, without checking that the input is valid UTF-8: every
    /// occurrence from <paramref name="startAt"/> on.
    /// </summary>
    public Utf8ValueMatchEnumerator EnumerateMatchesUnchecked(ReadOnlySpan<byte> utf8, int startAt)
    {
        ValidateStart(utf8.Length, startAt);
        return new Utf8ValueMatchEnumerator(this, utf8, Normalize(utf8, startAt));
    }

    /// <summary>Every occurrence, visited in place, with each one's captures written into
    /// <paramref name="captures"/>.</summary>
    public ValueMatchEnumerator EnumerateMatches(ReadOnlySpan<char> input, Span<ValueCapture> captures)
    {
        ValidateCaptures(captures.Length);
        return new ValueMatchEnumerator(this, input, 0, captures);
    }

    public ValueMatchEnumerator EnumerateMatches(ReadOnlySpan<char> input, int startAt, Span<ValueCapture> captures)
    {
        ValidateStart(input.Length, startAt);
        ValidateCaptures(captures.Length);
        return new ValueMatchEnumerator(this, input, Normalize(input, startAt), captures);
    }

    public Utf8ValueMatchEnumerator EnumerateMatches(ReadOnlySpan<byte> utf8, Span<ValueCapture> captures) { Utf8Check.Check(utf8, nameof(utf8)); return EnumerateMatchesUnchecked(utf8, captures); }

    public Utf8ValueMatchEnumerator EnumerateMatchesUnchecked(ReadOnlySpan<byte> utf8, Span<ValueCapture> captures)
    {
        ValidateCaptures(captures.Length);
        return new Utf8ValueMatchEnumerator(this, utf8, 0, captures);
    }

    public Utf8ValueMatchEnumerator EnumerateMatches(ReadOnlySpan<byte> utf8, int startAt, Span<ValueCapture> captures) { Utf8Check.Check(utf8, nameof(utf8)); return EnumerateMatchesUnchecked(utf8, startAt, captures); }

    public Utf8ValueMatchEnumerator EnumerateMatchesUnchecked(ReadOnlySpan<byte> utf8, int startAt, Span<ValueCapture> captures)
    {
        ValidateStart(utf8.Length, startAt);
        ValidateCaptures(captures.Length);
        return new Utf8ValueMatchEnumerator(this, utf8, Normalize(utf8, startAt), captures);
    }

    /// <summary>
    /// One match with its capture spans, written into the caller's own slots rather than into a
    /// <see cref="Match"/>, which carries a reference to its input.
    /// </summary>
    public bool TryMatch(ReadOnlySpan<char> input, int startAt, Span<ValueCapture> captures, out ValueMatch match)
    {
        ValidateStart(input.Length, startAt);

        // The captures span needs one entry per group plus one for the whole match. With 2 groups,
        // at least 3 entries are required.
        if (captures.Length < GroupCount + 1)
        {
            throw new ArgumentException("The captures span is too short.", nameof(captures));
        }

        // Each group uses a start and end slot. 2 groups plus the whole match need 6 ints.
        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        // Up to 256 ints (1 KiB) go on the stack. Larger counts use the pooled buffer, which is
        // always created but used only beyond that size.
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.Match<char, Utf16Encoding>(CaptureProgram(), input, Normalize(input, startAt), Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        return Fill(ok, slots, captures, out match);
    }

    /// <summary>Allocation-free span entry point, UTF-8 input.</summary>
    public bool TryMatch(ReadOnlySpan<byte> utf8, int startAt, Span<ValueCapture> captures, out ValueMatch match) { Utf8Check.Check(utf8, nameof(utf8)); return TryMatchUnchecked(utf8, startAt, captures, out match); }

    /// <summary>Allocation-free span entry point, UTF-8 input, without checking that the input is valid UTF-8.</summary>
    public bool TryMatchUnchecked(ReadOnlySpan<byte> utf8, int startAt, Span<ValueCapture> captures, out ValueMatch match)
    {
        ValidateStart(utf8.Length, startAt);

        if (captures.Length < GroupCount + 1)
        {
            throw new ArgumentException("The captures span is too short.", nameof(captures));
        }

        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.Match<byte, Utf8Encoding>(CaptureProgram(), utf8, Normalize(utf8, startAt), Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        return Fill(ok, slots, captures, out match);
    }

    /// <summary>Replaces every match, or just the first when the pattern is not <c>g</c>-flagged — the
    /// replacement template is the ECMAScript <c>GetSubstitution</c> form.</summary>
    public string Replace(string input, string replacement)
    {
        if (replacement is null)
        {
            throw new ArgumentNullException(nameof(replacement));
        }

        return ReplaceCore(input, replacement, null);
    }

    /// <summary>Replaces every match, or just the first when the pattern is not <c>g</c>-flagged — the
    /// evaluator form of <see cref="Replace(string, string)"/>.</summary>
    public string Replace(string input, MatchEvaluator evaluator)
    {
        if (evaluator is null)
        {
            throw new ArgumentNullException(nameof(evaluator));
        }

        return ReplaceCore(input, null, evaluator);
    }

    /// <summary>Replaces into a caller-supplied buffer; <see langword="false"/> when it is too small.</summary>
    public bool TryReplace(ReadOnlySpan<char> input, ReadOnlySpan<char> replacement, Span<char> destination, out int written)
    {
        var output = new SpanOutput<char>(destination);
        bool ok = ReplaceInto<char, Utf16Encoding, SpanOutput<char>>(input, replacement, ref output);
        written = output.Written;
        return ok;
    }

    public bool TryReplace(ReadOnlySpan<byte> utf8, ReadOnlySpan<byte> replacement, Span<byte> destination, out int written)
    {
        Utf8Check.Check(utf8, nameof(utf8));
        Utf8Check.Check(replacement, nameof(replacement));
        return TryReplaceUnchecked(utf8, replacement, destination, out written);
    }

    public bool TryReplaceUnchecked(ReadOnlySpan<byte> utf8, ReadOnlySpan<byte> replacement, Span<byte> destination, out int written)
    {
        var output = new SpanOutput<byte>(destination);
        bool ok = ReplaceInto<byte, Utf8Encoding, SpanOutput<byte>>(utf8, replacement, ref output);
        written = output.Written;
        return ok;
    }

    /// <summary>Replaces into a buffer writer.</summary>
    public void Replace(ReadOnlySpan<char> input, ReadOnlySpan<char> replacement, IBufferWriter<char> destination)
    {
        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        var output = new WriterOutput<char>(destination);
        ReplaceInto<char, Utf16Encoding, WriterOutput<char>>(input, replacement, ref output);
    }

    public void Replace(ReadOnlySpan<byte> utf8, ReadOnlySpan<byte> replacement, IBufferWriter<byte> destination)
    {
        Utf8Check.Check(utf8, nameof(utf8));
        Utf8Check.Check(replacement, nameof(replacement));
        ReplaceUnchecked(utf8, replacement, destination);
    }

    public void ReplaceUnchecked(ReadOnlySpan<byte> utf8, ReadOnlySpan<byte> replacement, IBufferWriter<byte> destination)
    {
        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        var output = new WriterOutput<byte>(destination);
        ReplaceInto<byte, Utf8Encoding, WriterOutput<byte>>(utf8, replacement, ref output);
    }

    /// <summary>Replaces into a buffer writer, the evaluator writing each match's replacement.</summary>
    public void Replace(ReadOnlySpan<char> input, SpanMatchEvaluator evaluator, IBufferWriter<char> destination)
        => ReplaceWith<char, Utf16Encoding>(input, evaluator, destination);

    public void Replace(ReadOnlySpan<byte> utf8, Utf8MatchEvaluator evaluator, IBufferWriter<byte> destination)
    {
        Utf8Check.Check(utf8, nameof(utf8));
        ReplaceUnchecked(utf8, evaluator, destination);
    }

    public void ReplaceUnchecked(ReadOnlySpan<byte> utf8, Utf8MatchEvaluator evaluator, IBufferWriter<byte> destination)
        => ReplaceWith<byte, Utf8Encoding>(utf8, evaluator, destination);

    /// <summary>
    /// Splits on every match, interleaving each match's group captures into the pieces exactly as
    /// JavaScript's <c>String.prototype.split(regexp)</c> does.
    /// </summary>
    public string[] Split(string input)
        => Split(input, int.MaxValue);

    /// <param name="count">The most pieces returned, the remainder being discarded, as JavaScript's
    /// <c>limit</c> argument does.</param>
    public string[] Split(string input, int count)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        var pieces = new List<string>();

        // A count of 0 returns no pieces without running the pattern.
        if (count == 0)
        {
            return [];
        }

        int length = input.Length;
        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        Program matcher = CaptureProgram();

        // For an empty input, a sticky match at 0 decides everything. If even an empty match
        // succeeds, the result is no pieces at all. Otherwise it is the one empty input string, as
        // JavaScript returns.
        if (length == 0)
        {
            bool matched = Matcher.Match<char, Utf16Encoding>(matcher, input.AsSpan(), 0, sticky: true, Limit, slots, out MatchStop stop);
            if (stop != MatchStop.None) throw Abandoned(stop);
            // This returns the input itself as the sole piece, not a copy.
            return matched ? [] : [input];
        }

        int pieceStart = 0;
        // This follows String.prototype.split. q is where the search resumes, and pieceStart is where
        // the current piece starts.
        for (int q = 0; q < length;)
        {
            bool found = Matcher.Match<char, Utf16Encoding>(matcher, input.AsSpan(), q, sticky: false, Limit, slots, out MatchStop stop);
            if (stop != MatchStop.None) throw Abandoned(stop);
            // A match beginning at the end of the input does not split, so the loop stops. The
            // tail then becomes the last piece.
            if (!found || slots[0] >= length)
            {
                break;
            }

            q = slots[0];
            // The match end is clamped to the input length. A match end past the input is still
            // treated as the input's end.
            int matchEnd = Math.Min(slots[1], length);

            // An empty match exactly where the current piece starts would produce an empty piece.
            // The search moves one position on and tries again instead.
            if (matchEnd == pieceStart)
            {
                q = AdvanceAfterEmptyMatch(input.AsSpan(), q);
                continue;
            }

            // Each piece is cut at the match start. When count is reached, the pieces collected so
            // far are returned and the rest is dropped, as JavaScript's limit does.
            pieces.Add(input.Substring(pieceStart, q - pieceStart));

            if (pieces.Count == count)
            {
                return pieces.ToArray();
            }

            // Captures are appended in group order after each piece, and each one counts toward
            // count.
            for (int group = 1; group <= GroupCount; group++)
            {
                int from = slots[2 * group];
                // A group that did not participate adds null, the counterpart of JavaScript's
                // undefined entry.
                pieces.Add(from < 0 ? null! : input.Substring(from, slots[(2 * group) + 1] - from));

                if (pieces.Count == count)
                {
                    return pieces.ToArray();
                }
            }

            pieceStart = matchEnd;
            q = pieceStart;
        }

        // This adds the tail after the last split. When nothing matched, the tail is the whole
        // input.
        pieces.Add(input.Substring(pieceStart));

        return pieces.ToArray();
    }

    /// <summary>The pieces between matches, visited in place.</summary>
    public ValueSplitEnumerator EnumerateSplits(ReadOnlySpan<char> input)
        => new(this, input, int.MaxValue);

    public ValueSplitEnumerator EnumerateSplits(ReadOnlySpan<char> input, int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        return new ValueSplitEnumerator(this, input, count);
    }

    public Utf8ValueSplitEnumerator EnumerateSplits(ReadOnlySpan<byte> utf8) { Utf8Check.Check(utf8, nameof(utf8)); return EnumerateSplitsUnchecked(utf8); }

    public Utf8ValueSplitEnumerator EnumerateSplitsUnchecked(ReadOnlySpan<byte> utf8)
        => new(this, utf8, int.MaxValue);

    public Utf8ValueSplitEnumerator EnumerateSplits(ReadOnlySpan<byte> utf8, int count) { Utf8Check.Check(utf8, nameof(utf8)); return EnumerateSplitsUnchecked(utf8, count); }

    public Utf8ValueSplitEnumerator EnumerateSplitsUnchecked(ReadOnlySpan<byte> utf8, int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        return new Utf8ValueSplitEnumerator(this, utf8, count);
    }

    /// <summary>The names of the pattern's named capture groups.</summary>
    public string[] GetGroupNames()
    {
        string[] names = new string[GroupNames.Count];

        for (int i = 0; i < names.Length; i++)
        {
            names[i] = GroupNames[i].Key;
        }

        return names;
    }

    /// <summary>The number of the first capture group the pattern names <paramref name="name"/>, or
    /// <c>-1</c> if it names none.</summary>
    public int GroupNumberFromName(string name)
    {
        if (name is null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        foreach (KeyValuePair<string, int[]> entry in GroupNames)
        {
            if (entry.Key == name)
            {
                // Where one name covers several groups, the first group number listed for that
                // name is returned.
                return entry.Value[0];
            }
        }

        return -1;
    }

    /// <summary>The name a capture group was given, or its own number spelled back if it had none.</summary>
    public string GroupNameFromNumber(int number)
    {
        foreach (KeyValuePair<string, int[]> entry in GroupNames)
        {
            // This returns the name of any group whose number list contains number. A group
            // without a name is spelled back as its invariant decimal number.
            if (Array.IndexOf(entry.Value, number) >= 0)
            {
                return entry.Key;
            }
        }

        return number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matches from an exact position, as the iteration protocols resume.
    /// </summary>
    internal Match MatchAt(string input, int startAt)
    {
        int[] slots = new int[2 * (GroupCount + 1)];
        // Match objects get a fresh heap slot array because they keep it. The span paths use stack
        // or pooled slots instead.
        bool result = Matcher.Match<char, Utf16Encoding>(CaptureProgram(), input.AsSpan(), startAt, Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);

        if (!result)
        {
            // A failed match returns the shared Match.Empty rather than a new object.
            return Corvus.Ecma262.RegularExpressions.Match.Empty;
        }

        // The next element of a global match resumes where this one ended, except that an empty match moves
        // one position on first.
        int resumeAt = slots[1] > slots[0] ? slots[1] : AdvanceAfterEmptyMatch(input.AsSpan(), slots[1]);

        return new Corvus.Ecma262.RegularExpressions.Match(this, input, slots, GroupNames, resumeAt);
    }

    /// <summary>
    /// The whole match's bounds alone, from <paramref name="startAt"/> — what the iteration
    /// protocols want between matches, without capture slots or a result object.
    /// </summary>
    internal bool TryMatchBounds(ReadOnlySpan<char> input, int startAt, out int from, out int to)
        => TryMatchBounds(input, startAt, Sticky, out from, out to);

    /// <summary>The UTF-8 form of <see cref="TryMatchBounds(ReadOnlySpan{char}, int, out int, out int)"/>.</summary>
    internal bool TryMatchBounds(ReadOnlySpan<byte> input, int startAt, out int from, out int to)
        => TryMatchBounds(input, startAt, Sticky, out from, out to);

    /// <summary>
    /// <see cref="TryMatchBounds(ReadOnlySpan{char}, int, out int, out int)"/> on the one reusable state and
    /// the one cursor an iteration keeps, with a fresh candidate scan.
    /// </summary>
    internal bool TryMatchBounds(MatchState st, ref ScanCursor cursor, ReadOnlySpan<char> input, int startAt, out int from, out int to)
    {
        CandidateScan scan = default;
        return TryMatchBounds(st, ref cursor, ref scan, input, startAt, out from, out to);
    }

    internal bool TryMatchBounds(MatchState st, ref ScanCursor cursor, ReadOnlySpan<byte> input, int startAt, out int from, out int to)
    {
        CandidateScan scan = default;
        return TryMatchBounds(st, ref cursor, ref scan, input, startAt, out from, out to);
    }

    /// <summary>
    /// The bounds program's match from <paramref name="startAt"/>, sticky or not as asked rather than
    /// as the flags say; both bounds are -1 when there is none.
    /// </summary>
    internal bool TryMatchBounds(ReadOnlySpan<char> input, int startAt, bool sticky, out int from, out int to)
    {
        int slotCount = 2 * (program.Groups + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.Match<char, Utf16Encoding>(program, input, startAt, sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        from = ok ? slots[0] : -1;
        to = ok ? slots[1] : -1;
        return ok;
    }

    internal bool TryMatchBounds(ReadOnlySpan<byte> input, int startAt, bool sticky, out int from, out int to)
    {
        int slotCount = 2 * (program.Groups + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.Match<byte, Utf8Encoding>(program, input, startAt, sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        from = ok ? slots[0] : -1;
        to = ok ? slots[1] : -1;
        return ok;
    }

    /// <summary>
    /// The bounds program's match on an iteration's state and cursor, leaving in
    /// <paramref name="scan"/> where the search stopped so that the next draw can resume there.
    /// </summary>
    internal bool TryMatchBounds(MatchState st, ref ScanCursor cursor, ref CandidateScan scan, ReadOnlySpan<char> input, int startAt, out int from, out int to)
    {
        int slotCount = 2 * (program.Groups + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.MatchWith<char, Utf16Encoding>(st, ref cursor, ref scan, program, input, startAt, Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        from = ok ? slots[0] : -1;
        to = ok ? slots[1] : -1;
        return ok;
    }

    internal bool TryMatchBounds(MatchState st, ref ScanCursor cursor, ref CandidateScan scan, ReadOnlySpan<byte> input, int startAt, out int from, out int to)
    {
        int slotCount = 2 * (program.Groups + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.MatchWith<byte, Utf8Encoding>(st, ref cursor, ref scan, program, input, startAt, Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        from = ok ? slots[0] : -1;
        to = ok ? slots[1] : -1;
        return ok;
    }

    /// <summary>Whether a bounds search may resume in the build-emitted runner: the regex is not sticky,
    /// the program has no groups, and the runner owns its search.</summary>
    internal bool ResumesEmitted => !Sticky && program.Groups == 0 && program.Runner is { OwnsSearch: true };

    /// <summary>Whether the bounds program can be run without a match state or scan cursor.</summary>
    internal bool BoundsWithoutState => program.Shape != default
        && program.Runner is not { OwnsSearch: true }
        && !program.UsesCursor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool TrySimpleBounds(ReadOnlySpan<char> input, int startAt, out int from, out int to)
        => Matcher.Simple<char, Utf16Encoding>(program, null, input, startAt, Sticky, out from, out to);

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool TrySimpleBounds(ReadOnlySpan<byte> input, int startAt, out int from, out int to)
        => Matcher.Simple<byte, Utf8Encoding>(program, null, input, startAt, Sticky, out from, out to);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int CountSimple(ReadOnlySpan<char> input)
    {
        int count = 0;
        int at = 0;

        // The check at <= Length lets an empty match at the end count. The advance past the end
        // then stops the loop.
        while (at <= input.Length && Matcher.Simple<char, Utf16Encoding>(program, null, input, at, Sticky, out int from, out int to))
        {
            count++;
            // An empty match advances by one unit or code point, so the same empty match is never
            // counted twice. For "" on "ab" the count is 3: positions 0, 1 and 2.
            at = to > from ? to : AdvanceAfterEmptyMatch(input, to);
        }

        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int CountSimple(ReadOnlySpan<byte> utf8)
    {
        int count = 0;
        int at = 0;

        while (at <= utf8.Length && Matcher.Simple<byte, Utf8Encoding>(program, null, utf8, at, Sticky, out int from, out int to))
        {
            count++;
            at = to > from ? to : AdvanceAfterEmptyMatch(utf8, to);
        }

        return count;
    }

    internal bool TryResumeEmitted(MatchState st, ref ScanCursor cursor, ref CandidateScan scan, ReadOnlySpan<char> input, int startAt, out int from, out int to)
    {
        bool found = Matcher.ResumeEmitted<char, Utf16Encoding>(st, ref cursor, ref scan, program, input, startAt, Limit, out from, out to);
        // A stop recorded in the shared state throws here. A false return therefore never hides a
        // timeout or memory cap.
        if (st.Stop != MatchStop.None) throw Abandoned(st.Stop);
        return found;
    }

    internal bool TryResumeEmitted(MatchState st, ref ScanCursor cursor, ref CandidateScan scan, ReadOnlySpan<byte> input, int startAt, out int from, out int to)
    {
        bool found = Matcher.ResumeEmitted<byte, Utf8Encoding>(st, ref cursor, ref scan, program, input, startAt, Limit, out from, out to);
        if (st.Stop != MatchStop.None) throw Abandoned(st.Stop);
        return found;
    }

    /// <summary>The position after an empty match: one code point on in the Unicode mode, one unit otherwise.</summary>
    internal int AdvanceAfterEmptyMatch(ReadOnlySpan<char> input, int pos)
    {
        // A position at or past the end returns pos + 1. That carries loops bounded by "< Length"
        // or "<= Length" out of their range, so an empty match at the end is counted once.
        if (pos >= input.Length)
        {
            return pos + 1;
        }

        if (unicode)
        {
            Utf16Encoding encoding = default;
            encoding.Decode(input, pos, out int width);
            return pos + width;
        }

        return pos + 1;
    }

    internal int AdvanceAfterEmptyMatch(ReadOnlySpan<byte> input, int pos)
    {
        if (pos >= input.Length)
        {
            return pos + 1;
        }

        Utf8Encoding encoding = default;

        if (unicode)
        {
            encoding.Decode(input, pos, out int width);
            return pos + width;
        }

        // Outside the Unicode mode a UTF-8 step follows UTF-16 units, so AdvanceUnit may stop
        // between the halves of a four-byte sequence rather than at the next lead byte.
        return encoding.AdvanceUnit(input, pos);
    }

    private bool Sticky => (Flags & RegexFlags.Sticky) != 0;

    /// <summary>In the Unicode mode a start between the halves of a surrogate pair moves back to the pair.</summary>
    private int Normalize(ReadOnlySpan<char> input, int startAt)
    {
        // Only in the Unicode mode is a surrogate pair one unit. Without the u or v flag, a start
        // on the low half is a real position and is left alone.
        if (unicode && startAt > 0 && startAt < input.Length && char.IsLowSurrogate(input[startAt]) && char.IsHighSurrogate(input[startAt - 1]))
        {
            return startAt - 1;
        }

        return startAt;
    }

    /// <summary>A start inside a UTF-8 sequence moves back to its lead byte, except that outside the Unicode
    /// mode a start two bytes into a four-byte sequence stays, as it lies between its UTF-16 halves.</summary>
    private int Normalize(ReadOnlySpan<byte> input, int startAt)
    {
        // A start at or before 0, at or past the end, or on a byte that is not a continuation byte
        // (top bits not 10) is already on a boundary and stays where it is.
        if (startAt <= 0 || startAt >= input.Length || (input[startAt] & 0xC0) != 0x80)
        {
            return startAt;
        }

        int lead = startAt;

        // This walks back over continuation bytes to the lead byte. For a start 2 bytes into F0 9F
        // 98 80, it steps back 2 to the F0.
        while (lead > 0 && (input[lead] & 0xC0) == 0x80)
        {
            lead--;
        }

        // Outside the Unicode mode a four-byte sequence counts as two UTF-16 units. Offset lead +
        // 2 is the boundary between those halves, so it is a legal start and is kept. In the
        // Unicode mode the whole code point is one unit, so the start moves to the lead.
        if (!unicode && input[lead] >= 0xF0 && startAt == lead + 2)
        {
            return startAt;
        }

        return lead;
    }

    private static bool Fill(bool ok, Span<int> slots, Span<ValueCapture> captures, out ValueMatch match)
    {
        if (!ok)
        {
            match = default;
            return false;
        }

        // The match is reported as start and length, not start and end.
        match = new ValueMatch(slots[0], slots[1] - slots[0]);

        // Only GroupCount + 1 entries are written, so longer captures spans keep their extra
        // entries unchanged.
        for (int group = 0; group < slots.Length / 2; group++)
        {
            int from = slots[2 * group];
            // A group that did not participate keeps its negative start and is given length 0.
            captures[group] = new ValueCapture(from, from < 0 ? 0 : slots[(2 * group) + 1] - from);
        }

        return true;
    }

    private static bool TryHex(string s, int at, int digits, out int value)
    {
        value = 0;

        for (int i = 0; i < digits; i++)
        {
            char c = s[at + i];
            int digit = c >= '0' && c <= '9' ? c - '0'
                : c >= 'a' && c <= 'f' ? c - 'a' + 10
                : c >= 'A' && c <= 'F' ? c - 'A' + 10
                : -1;

            if (digit < 0)
            {
                return false;
            }

            // Digits accumulate in base 16. For "1F" this gives 1 * 16 + 15 = 31.
            value = (value * 16) + digit;
        }

        return true;
    }

    private string ReplaceCore(string input, string? replacement, MatchEvaluator? evaluator)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        if (replacement is not null)
        {
            using PooledBufferWriter<char> writer = new(input.Length + 16);
            var output = new WriterOutput<char>(writer);

            if (!ReplaceInto<char, Utf16Encoding, WriterOutput<char>>(input.AsSpan(), replacement.AsSpan(), ref output))
            {
                // A false result from ReplaceInto returns the input unchanged. The pooled writer's
                // Append always succeeds.
                return input;
            }

            // An unchanged result hands back the input itself.
            return writer.WrittenLength == input.Length && writer.WrittenSpan.SequenceEqual(input.AsSpan()) ? input : writer.ToString();
        }

        // The evaluator path uses Match objects. Stepping through NextMatch keeps the resume rule
        // for empty matches that MatchAt computed.
        Match match = MatchAt(input, 0);

        if (!match.Success)
        {
            return input;
        }

        var builder = new StringBuilder(input.Length);
        int last = 0;
        bool global = (Flags & RegexFlags.Global) != 0;

        for (; match.Success; match = match.NextMatch())
        {
            builder.Append(input, last, match.Index - last);
            builder.Append(evaluator!(match));
            last = match.Index + match.Length;

            // Without the g flag only the first match is replaced. The rest of the input is
            // appended after the loop.
            if (!global)
            {
                break;
            }
        }

        builder.Append(input, last, input.Length - last);
        return builder.ToString();
    }

    internal bool TryMatchCaptures(MatchState st, ref ScanCursor cursor, ReadOnlySpan<char> input, int startAt, Span<ValueCapture> captures, out ValueMatch match)
    {
        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.MatchWith<char, Utf16Encoding>(st, ref cursor, CaptureProgram(), input, startAt, Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        return Fill(ok, slots, captures, out match);
    }

    internal bool TryMatchCaptures(MatchState st, ref ScanCursor cursor, ReadOnlySpan<byte> utf8, int startAt, Span<ValueCapture> captures, out ValueMatch match)
    {
        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.MatchWith<byte, Utf8Encoding>(st, ref cursor, CaptureProgram(), utf8, startAt, Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        return Fill(ok, slots, captures, out match);
    }

    internal bool TryMatchCaptures(ReadOnlySpan<char> input, int startAt, Span<ValueCapture> captures, out ValueMatch match)
    {
        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.Match<char, Utf16Encoding>(CaptureProgram(), input, startAt, Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        return Fill(ok, slots, captures, out match);
    }

    internal bool TryMatchCaptures(ReadOnlySpan<byte> utf8, int startAt, Span<ValueCapture> captures, out ValueMatch match)
    {
        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        bool ok = Matcher.Match<byte, Utf8Encoding>(CaptureProgram(), utf8, startAt, Sticky, Limit, slots, out MatchStop stop);
        if (stop != MatchStop.None) throw Abandoned(stop);
        return Fill(ok, slots, captures, out match);
    }

    /// <summary>The next split point after the piece starting at <paramref name="p"/>, searching from
    /// <paramref name="q"/>; an empty match where the piece starts is skipped.</summary>
    internal bool NextSplit(ReadOnlySpan<char> input, int p, int q, out int pieceEnd, out int matchEnd)
    {
        while (q < input.Length)
        {
            // Sticky is forced off here. Split points are searched for anywhere from q, whatever
            // the regex's own y flag says.
            if (!TryMatchBounds(input, q, false, out int from, out int to) || from >= input.Length)
            {
                break;
            }

            int end = Math.Min(to, input.Length);

            // An end equal to the piece start means an empty match at p. It is skipped the same
            // way Split skips it.
            if (end != p)
            {
                pieceEnd = from;
                matchEnd = end;
                return true;
            }

            q = AdvanceAfterEmptyMatch(input, from);
        }

        // When no further split exists, both outs are set to the input length, so the caller's
        // final piece runs to the end.
        pieceEnd = input.Length;
        matchEnd = input.Length;
        return false;
    }

    internal bool NextSplit(ReadOnlySpan<byte> utf8, int p, int q, out int pieceEnd, out int matchEnd)
    {
        while (q < utf8.Length)
        {
            // The bounds search here is not sticky either, matching the UTF-16 overload.
            if (!TryMatchBounds(utf8, q, false, out int from, out int to) || from >= utf8.Length)
            {
                break;
            }

            int end = Math.Min(to, utf8.Length);

            if (end != p)
            {
                pieceEnd = from;
                matchEnd = end;
                return true;
            }

            q = AdvanceAfterEmptyMatch(utf8, from);
        }

        pieceEnd = utf8.Length;
        matchEnd = utf8.Length;
        return false;
    }

    private static void Write<T>(IBufferWriter<T> destination, ReadOnlySpan<T> text)
    {
        if (text.Length == 0)
        {
            return;
        }

        // GetSpan is asked for at least the text length, then Advance commits exactly what was
        // copied. An empty text is skipped before any GetSpan call.
        Span<T> target = destination.GetSpan(text.Length);
        text.CopyTo(target);
        destination.Advance(text.Length);
    }

    private static int IndexOfUnit<TUnit, TEncoding>(ReadOnlySpan<TUnit> text, int from, int ascii)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // This searches for an ASCII unit from from onward and returns an index into the whole
        // span, or -1.
        int index = text.Slice(from).IndexOf(AsciiOf<TUnit>(ascii));
        return index >= 0 ? from + index : -1;
    }

    private static TUnit AsciiOf<TUnit>(int c)
        where TUnit : unmanaged
    {
        // The code value is narrowed to one unit of TUnit's width. Callers pass only ASCII, so the
        // byte and char forms hold the same character.
        if (typeof(TUnit) == typeof(byte))
        {
            byte unit = (byte)c;
            return Unsafe.As<byte, TUnit>(ref unit);
        }

        char ch = (char)c;
        return Unsafe.As<char, TUnit>(ref ch);
    }

    private void ValidateCaptures(int length)
    {
        if (length < GroupCount + 1)
        {
            throw new ArgumentException("The captures span is too short.", nameof(length));
        }
    }

    private byte[][] GroupNamesUtf8()
    {
        // Concurrent first callers may each build the array and store it. Each is built from the
        // same names, so it does not matter which one remains.
        byte[][]? names = groupNamesUtf8;

        if (names is null)
        {
            names = new byte[GroupNames.Count][];

            for (int i = 0; i < names.Length; i++)
            {
                names[i] = Encoding.UTF8.GetBytes(GroupNames[i].Key);
            }

            groupNamesUtf8 = names;
        }

        return names;
    }

    /// <summary>Appends a slice of the input. In UTF-8 a bound between the halves of a four-byte sequence
    /// writes U+FFFD for the half the slice holds.</summary>
    private static bool AppendInput<TUnit, TOutput>(ReadOnlySpan<TUnit> input, int from, int to, ref TOutput output)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TOutput : IOutput<TUnit>, allows ref struct
    {
        // UTF-16 slices, and empty slices, copy directly. Only UTF-8 bounds can fall between the
        // halves of a four-byte sequence.
        if (typeof(TUnit) != typeof(byte) || from >= to)
        {
            return output.Append(input.Slice(from, to - from));
        }

        ReadOnlySpan<byte> bytes = MemoryMarshal.Cast<TUnit, byte>(input);
        bool startsBetween = IsBetweenHalves(bytes, from);
        bool endsBetween = IsBetweenHalves(bytes, to);
        // A slice that starts between the halves skips the two remaining bytes of that sequence,
        // and one that ends there drops the two leading bytes. Each lost half is written as U+FFFD
        // instead, so the output stays valid UTF-8.
        int start = startsBetween ? from + 2 : from;
        int end = endsBetween ? to - 2 : to;
        // This is the three-byte UTF-8 form of U+FFFD, reinterpreted as TUnit. This branch is
        // reached only when TUnit is byte.
        ReadOnlySpan<TUnit> replacementCharacter = MemoryMarshal.Cast<byte, TUnit>("\uFFFD"u8);

        // All three appends short-circuit. The first one a too-small destination rejects stops the
        // rest, and false goes back to the caller.
        return (!startsBetween || output.Append(replacementCharacter))
            && (start >= end || output.Append(input.Slice(start, end - start)))
            && (!endsBetween || output.Append(replacementCharacter));
    }

    /// <summary>
    /// True when at lies after the first two bytes of a four-byte sequence: a lead byte F0 to F4
    /// two back, then three continuation bytes at at - 1, at and at + 1. That is the UTF-16 half
    /// boundary that Normalize keeps outside the Unicode mode.
    /// </summary>
    private static bool IsBetweenHalves(ReadOnlySpan<byte> bytes, int at)
        => at >= 2 && at + 1 < bytes.Length
            && bytes[at - 2] >= 0xF0 && bytes[at - 2] <= 0xF4
            && (bytes[at - 1] & 0xC0) == 0x80
            && (bytes[at] & 0xC0) == 0x80
            && (bytes[at + 1] & 0xC0) == 0x80;

    private bool ReplaceInto<TUnit, TEncoding, TOutput>(ReadOnlySpan<TUnit> input, ReadOnlySpan<TUnit> replacement, ref TOutput output)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
        where TOutput : IOutput<TUnit>, allows ref struct
    {
        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        Program matcher = CaptureProgram();
        bool global = (Flags & RegexFlags.Global) != 0;
        // A replacement without a '$' cannot contain a substitution, so it is appended as is and
        // Expand is skipped for every match.
        bool literal = replacement.IndexOf(AsciiOf<TUnit>('$')) < 0;
        int last = 0;

        // The loop runs while at <= Length, so an empty match at the very end of the input is
        // still found and replaced.
        for (int at = 0; at <= input.Length;)
        {
            bool found = Matcher.Match<TUnit, TEncoding>(matcher, input, at, Sticky, Limit, slots, out MatchStop stop);
            if (stop != MatchStop.None) throw Abandoned(stop);

            if (!found)
            {
                break;
            }

            int from = slots[0];
            int to = slots[1];

            if (!AppendInput(input, last, from, ref output))
            {
                return false;
            }

            if (literal ? !output.Append(replacement) : !Expand<TUnit, TEncoding, TOutput>(input, replacement, slots, ref output))
            {
                return false;
            }

            // The matched text is not copied. The next gap starts at the match end, and the final
            // AppendInput copies the tail after the last match.
            last = to;

            if (!global)
            {
                break;
            }

            // After an empty match the search steps one position on. Without this it would find
            // the same empty match again and never end. The step is one code point in the Unicode
            // mode, one unit otherwise.
            at = to > from ? to : AdvanceAfterEmptyMatchOf<TUnit, TEncoding>(input, to);
        }

        // This copies the input after the last match, or the whole input when nothing matched.
        return AppendInput(input, last, input.Length, ref output);
    }

    /// <summary>
    /// The loop of <see cref="ReplaceInto"/> with an evaluator in place of the replacement text:
    /// each match and its captures go to the evaluator, which writes the replacement into the
    /// destination itself. It is a <see cref="SpanMatchEvaluator"/> for UTF-16 input and a
    /// <see cref="Utf8MatchEvaluator"/> for UTF-8.
    /// </summary>
    private void ReplaceWith<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, Delegate evaluator, IBufferWriter<TUnit> destination)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        if (evaluator is null)
        {
            throw new ArgumentNullException(nameof(evaluator));
        }

        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        int slotCount = 2 * (GroupCount + 1);
        using StackBuffer.Pooled<int> slotBuffer = new(slotCount);
        Span<int> slots = slotCount <= StackBuffer.MaxLength ? stackalloc int[slotCount] : slotBuffer.Span;
        using StackBuffer.Pooled<ValueCapture> captureBuffer = new(GroupCount + 1);
        Span<ValueCapture> captures = GroupCount + 1 <= StackBuffer.MaxLength ? stackalloc ValueCapture[GroupCount + 1] : captureBuffer.Span;
        Program matcher = CaptureProgram();
        bool global = (Flags & RegexFlags.Global) != 0;
        var output = new WriterOutput<TUnit>(destination);
        int last = 0;

        for (int at = 0; at <= input.Length;)
        {
            bool found = Matcher.Match<TUnit, TEncoding>(matcher, input, at, Sticky, Limit, slots, out MatchStop stop);
            if (stop != MatchStop.None) throw Abandoned(stop);

            if (!Fill(found, slots, captures, out ValueMatch match))
            {
                break;
            }

            int from = slots[0];
            int to = slots[1];
            AppendInput(input, last, from, ref output);

            // Only char and byte reach here, so the unit type says which evaluator it is.
            if (typeof(TUnit) == typeof(byte))
            {
                ((Utf8MatchEvaluator)evaluator)(MemoryMarshal.Cast<TUnit, byte>(input), match, captures, (IBufferWriter<byte>)destination);
            }
            else
            {
                ((SpanMatchEvaluator)evaluator)(MemoryMarshal.Cast<TUnit, char>(input), match, captures, (IBufferWriter<char>)destination);
            }

            last = to;

            if (!global)
            {
                break;
            }

            at = to > from ? to : AdvanceAfterEmptyMatchOf<TUnit, TEncoding>(input, to);
        }

        AppendInput(input, last, input.Length, ref output);
    }

    /// <summary>Writes the replacement with its <c>$$</c>, <c>$&amp;</c>, <c>$`</c>, <c>$'</c>,
    /// <c>$&lt;name&gt;</c> and <c>$n</c>/<c>$nn</c> substitutions; anything else is copied.</summary>
    private bool Expand<TUnit, TEncoding, TOutput>(ReadOnlySpan<TUnit> input, ReadOnlySpan<TUnit> replacement, scoped ReadOnlySpan<int> slots, ref TOutput output)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
        where TOutput : IOutput<TUnit>, allows ref struct
    {
        TEncoding encoding = default;
        int groupCount = (slots.Length / 2) - 1;
        int matchStart = slots[0];
        int matchEnd = slots[1];
        int at = 0;
        int copied = 0;

        while (at < replacement.Length)
        {
            // A '$' as the last unit has nothing to substitute, so it is left for the final copy.
            if (encoding.Unit(replacement, at) != '$' || at + 1 >= replacement.Length)
            {
                at++;
                continue;
            }

            int next = encoding.Unit(replacement, at + 1);
            ReadOnlySpan<TUnit> substitution;
            int inputAt = -1;
            int consumed;

            switch (next)
            {
                case '$':
                    // "$$" writes a single '$', taken from the replacement itself, and consumes
                    // both characters.
                    substitution = replacement.Slice(at, 1);
                    consumed = 2;
                    break;
                case '&':
                    substitution = input.Slice(matchStart, matchEnd - matchStart);
                    inputAt = matchStart;
                    consumed = 2;
                    break;
                case '`':
                    substitution = input.Slice(0, matchStart);
                    inputAt = 0;
                    consumed = 2;
                    break;
                case '\'':
                    substitution = input.Slice(matchEnd);
                    inputAt = matchEnd;
                    consumed = 2;
                    break;
                case '<':
                    // $< is a substitution only when the pattern has named groups and a closing
                    // '>' follows. Otherwise the '$' is kept literally and scanning resumes just
                    // after it.
                    int close = GroupNames.Count == 0 ? -1 : IndexOfUnit<TUnit, TEncoding>(replacement, at + 2, '>');

                    if (close < 0)
                    {
                        at++;
                        continue;
                    }

                    substitution = default;
                    int named = GroupNumberOf<TUnit, TEncoding>(replacement.Slice(at + 2, close - at - 2), slots);

                    // A name that matches no participating group still consumes the whole
                    // "$<name>" and writes nothing.
                    if (named > 0)
                    {
                        substitution = input.Slice(slots[2 * named], slots[(2 * named) + 1] - slots[2 * named]);
                        inputAt = slots[2 * named];
                    }

                    // consumed spans from the '$' through the closing '>'.
                    consumed = close + 1 - at;
                    break;
                default:
                    if (next < '0' || next > '9')
                    {
                        at++;
                        continue;
                    }

                    int digits = 1;
                    int number = next - '0';

                    if (at + 2 < replacement.Length)
                    {
                        int second = encoding.Unit(replacement, at + 2);

                        if (second >= '0' && second <= '9')
                        {
                            int twoDigit = (number * 10) + (second - '0');

                            // A second digit is taken only when the two-digit number names an
                            // existing group. Otherwise the first digit alone is used, and the
                            // second is copied literally. With 3 groups, "$12" is group 1 followed
                            // by "2". With 12 groups, it is group 12.
                            if (twoDigit >= 1 && twoDigit <= groupCount)
                            {
                                digits = 2;
                                number = twoDigit;
                            }
                        }
                    }

                    // $0, or a number above the group count, is not a substitution. Only the '$'
                    // is stepped over, and the text is copied verbatim later through the copied
                    // mark.
                    if (number < 1 || number > groupCount)
                    {
                        at++;
                        continue;
                    }

                    int groupStart = slots[2 * number];
                    // A group that did not participate has a negative start and substitutes
                    // nothing. inputAt then stays negative, so the empty default span is appended
                    // as is.
                    substitution = groupStart >= 0 ? input.Slice(groupStart, slots[(2 * number) + 1] - groupStart) : default;
                    inputAt = groupStart;
                    consumed = 1 + digits;
                    break;
            }

            // First the replacement text since the last substitution is flushed, then the
            // substitution itself. Input slices go through AppendInput, so a group bound between
            // UTF-8 halves becomes U+FFFD rather than a broken sequence.
            if (!output.Append(replacement.Slice(copied, at - copied))
                || !(inputAt < 0 ? output.Append(substitution) : AppendInput(input, inputAt, inputAt + substitution.Length, ref output)))
            {
                return false;
            }

            at += consumed;
            copied = at;
        }

        // This copies whatever follows the last substitution. A replacement with no substitutions
        // is copied whole here.
        return output.Append(replacement.Slice(copied));
    }

    /// <summary>The participating group a <c>$&lt;name&gt;</c> refers to, or 0 when none does.</summary>
    private int GroupNumberOf<TUnit, TEncoding>(ReadOnlySpan<TUnit> name, scoped ReadOnlySpan<int> slots)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        for (int i = 0; i < GroupNames.Count; i++)
        {
            // UTF-8 replacements compare names as encoded bytes, and UTF-16 ones compare against
            // the name string directly.
            bool same = typeof(TUnit) == typeof(byte)
                ? name.SequenceEqual(MemoryMarshal.Cast<byte, TUnit>((ReadOnlySpan<byte>)GroupNamesUtf8()[i]))
                : name.SequenceEqual(MemoryMarshal.Cast<char, TUnit>(GroupNames[i].Key.AsSpan()));

            if (same)
            {
                foreach (int number in GroupNames[i].Value)
                {
                    // Several groups may share one name, and the first of them that participated
                    // is chosen. Returning 0 when none did makes the caller write nothing.
                    if (slots[2 * number] >= 0)
                    {
                        return number;
                    }
                }

                return 0;
            }
        }

        return 0;
    }

    private int AdvanceAfterEmptyMatchOf<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int pos)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // This reinterprets the generic span as char or byte so the matching overload handles it.
        // Only those two unit types reach here.
        if (typeof(TUnit) != typeof(byte))
        {
            return AdvanceAfterEmptyMatch(MemoryMarshal.Cast<TUnit, char>(input), pos);
        }

        return AdvanceAfterEmptyMatch(MemoryMarshal.Cast<TUnit, byte>(input), pos);
    }

    private struct WriterOutput<T> : IOutput<T>
    {
        private readonly IBufferWriter<T> writer;

        public WriterOutput(IBufferWriter<T> writer)
        {
            this.writer = writer;
        }

        /// <summary>
        /// A buffer writer grows as needed, so this output never reports failure.
        /// </summary>
        public readonly bool Append(ReadOnlySpan<T> text)
        {
            Write(writer, text);
            return true;
        }
    }

    private ref struct SpanOutput<T> : IOutput<T>
    {
        private readonly Span<T> destination;

        public SpanOutput(Span<T> destination)
        {
            this.destination = destination;
            Written = 0;
        }

        public int Written { get; private set; }

        public bool Append(ReadOnlySpan<T> text)
        {
            // TryCopyTo fails without writing anything when the rest of the destination is too
            // small. Written then stays at the end of the last piece that fit.
            if (!text.TryCopyTo(destination.Slice(Written)))
            {
                return false;
            }

            Written += text.Length;
            return true;
        }
    }

    private interface IOutput<T>
    {
        bool Append(ReadOnlySpan<T> text);
    }
}
