/*
 * Builds the user-facing error sentences for monitor file problems, each naming the offending
 * field in backticks and, where it applies, telling the user what to change. Most builders take a
 * description that Describe turns into an extra sentence, so callers can pass an empty string to
 * omit it. Counts go through Count, which formats with the invariant culture and picks a singular
 * or plural phrase, and the interval message reuses Duration.Format so values print in their
 * coarsest exact unit.
 */
using System.Globalization;

namespace Sellevio.MonitorFiles;

/// <summary>
/// The messages a user reads when their file is wrong.
/// </summary>
internal static class Messages
{
    /// <summary>
    /// Of the builders here, only UnknownField appends this hint.
    /// </summary>
    public const string ReferenceHint = "See docs/sellevio/reference/monitor-v1alpha1.md.";

    public const string YamlEmpty = "The file is empty. Add one Monitor document.";

    /// <summary>
    /// Sentence ends the parser's reason with a period unless it already ends in '.', '?' or '!'.
    /// </summary>
    public static string YamlSyntax(string reason) =>
        $"The file isn't valid YAML: {Sentence(reason)} Fix the YAML at this line.";

    /// <summary>A Monitor is the whole file, so a second document is always wrong.</summary>
    public static string YamlMultipleDocuments(int count) =>
        $"The file holds {count} YAML documents. Put each monitor in its own file.";

    /// <summary>
    /// Missing("name", "The monitor's name") yields "`name` is missing. The monitor's name. Add
    /// it."; an empty description drops the middle sentence.
    /// </summary>
    public static string Missing(string field, string description) =>
        $"`{field}` is missing.{Describe(description)} Add it.";

    public static string UnknownField(string field, string parent) =>
        $"`{field}` isn't a field of `{parent}`. Check the spelling, or remove it. {ReferenceHint}";

    public static string NotAllowed(string field, string reason) =>
        $"`{field}` isn't allowed here.{Describe(reason)} Remove it.";

    public static string WrongType(string field, string actual, string expected, string description) =>
        $"`{field}` is {actual}; it must be {expected}.{Describe(description)}";

    public static string NoMatch(string field, string value, string description) =>
        $"`{field}` is {value}, which isn't valid.{Describe(description)}";

    public static string NotOneOf(string field, string value, IEnumerable<string> allowed) =>
        $"`{field}` is {value}. Use one of: {string.Join(", ", allowed)}.";

    public static string NotConst(string field, string value, string expected) =>
        $"`{field}` is {value}. Use {expected}.";

    /// <summary>
    /// Either bound may be null, and the wording follows whichever bounds are given; with neither,
    /// the message only says the value is out of range.
    /// </summary>
    public static string OutOfRange(string field, string value, string? minimum, string? maximum) =>
        (minimum, maximum) switch
        {
            (not null, not null) => $"`{field}` is {value}. Use a value from {minimum} to {maximum}.",
            (not null, null) => $"`{field}` is {value}. Use {minimum} or more.",
            (null, not null) => $"`{field}` is {value}. Use {maximum} or less.",
            _ => $"`{field}` is {value}, which is out of range."
        };

    public static string TooFew(string field, int count, int minimum, string description) =>
        $"`{field}` has {Count(count, "entry", "entries")}; it needs at least {minimum}.{Describe(description)}";

    public static string TooMany(string field, int count, int maximum, string description) =>
        $"`{field}` has {Count(count, "entry", "entries")}; it allows at most {maximum}.{Describe(description)}";

    public static string Duplicates(string field) =>
        $"`{field}` lists the same value twice. Remove the duplicate.";

    public static string NotRegex(string field) =>
        $"`{field}` isn't a valid regular expression. Fix the pattern.";

    public static string Invalid(string field, string description) =>
        $"`{field}` isn't valid.{Describe(description)}";

    /// <summary>
    /// Duration.Format prints the value in its largest exact unit, so two hours show as 2h and
    /// ninety seconds as 90s.
    /// </summary>
    public static string Interval(TimeSpan interval) =>
        $"`interval` is {Duration.Format(interval)}. Use a value from 30s to 1h.";

    /// <summary>
    /// With quorum 3 and one region this reads "only 1 region is listed" and suggests setting
    /// quorum to 1.
    /// </summary>
    public static string Quorum(long quorum, int regions) =>
        $"`quorum` is {quorum}, but only {Count(regions, "region is", "regions are")} listed. Set `quorum` to {regions} or less, or add a region.";

    /// <summary>
    /// The region count picks "is" or "are", and the severity goes through SeverityName, so sev1
    /// reads as SEV1 Critical.
    /// </summary>
    public static string SeverityRegions(string severity, int regions) =>
        $"{SeverityName(severity)} monitors need at least 2 regions to raise an Outage; {Count(regions, "is", "are")} listed. Add a region, or use sev3.";

    public static string SecretScheme(string name) =>
        $"Secret `{name}` must be a Key Vault reference, kv://<vault>/<secret>. Never put the value in the file.";

    /// <summary>
    /// The doubled braces emit literal braces, so the name token prints as ${secrets.token}.
    /// </summary>
    public static string SecretUndeclared(string name, string field) =>
        $"`{field}` uses ${{secrets.{name}}}, but `{name}` isn't under `secrets`. Add it there, or fix the name.";

    /// <summary>
    /// The key supplies both the monitor name and the workspace in which names must be unique.
    /// </summary>
    public static string DuplicateName(MonitorKey key, string other) =>
        $"Monitor {key.Name} is also defined in {other}. Names are unique in workspace {key.Workspace}; rename one of them.";

    /// <remarks>Workspace-scoped, not monitor-scoped.</remarks>
    public static string DependencyMissing(string dependency, string workspace) =>
        $"`dependsOn` names {dependency}, which isn't a monitor in workspace {workspace}. Add that monitor, or remove it from `dependsOn`.";

    public static string DependencySelf(string name) =>
        $"Monitor {name} depends on itself. Remove {name} from `dependsOn`.";

    public static string DependencyCycle(IEnumerable<string> cycle) =>
        $"`dependsOn` forms a cycle: {string.Join(" → ", cycle)}. Remove one of these dependencies.";

    /// <summary>
    /// Unknown severities fall back to their upper-cased text instead of failing.
    /// </summary>
    public static string SeverityName(string severity) =>
        severity switch
        {
            "sev1" => "SEV1 Critical",
            "sev2" => "SEV2 Major",
            "sev3" => "SEV3 Minor",
            _ => severity.ToUpperInvariant()
        };

    /// <summary>
    /// Invariant formatting keeps the digits the same under any current culture; only exactly 1
    /// takes the singular phrase, so 0 reads as "0 entries".
    /// </summary>
    private static string Count(int n, string one, string many) =>
        $"{n.ToString(CultureInfo.InvariantCulture)} {(n == 1 ? one : many)}";

    /// <summary>
    /// Empty or whitespace-only text adds nothing; other text gets a leading space so it follows
    /// the preceding sentence's period.
    /// </summary>
    private static string Describe(string text) =>
        string.IsNullOrWhiteSpace(text) ? "" : " " + Sentence(text);

    private static string Sentence(string text)
    {
        var trimmed = text.Trim();
        // Any ending other than '.', '?' or '!' gets a period. Text that is empty after trimming is
        // returned empty.
        return trimmed.Length == 0 || trimmed[^1] is '.' or '?' or '!' ? trimmed : trimmed + ".";
    }
}
