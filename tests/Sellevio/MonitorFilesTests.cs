/*
 * Exercises the monitor validator directly. Each rule is triggered by editing a minimal valid
 * monitor, and the test compares the diagnostics' text, rule and position. Monitor produces that
 * YAML, Lint wraps (source, text) pairs as MonitorFile values and validates them together, and
 * Only asserts a single diagnostic with the expected rule. Cross-file rules, such as duplicate
 * names and dependencies, are tested by passing several files to one Lint call.
 */
using Sellevio.MonitorFiles;

namespace Tests.Sellevio;

public class MonitorFilesTests
{
    internal static string Monitor(string name, string spec, string workspace = "payments") => $"""
        apiVersion: monitors.sellevio/v1alpha1
        kind: Monitor
        metadata:
          name: {name}
        spec:
          workspace: {workspace}
          type: http
          interval: 1m
          regions: [westeurope, northeurope]
          severity: sev3
        {spec}
        """;

    /// <summary>
    /// All files go to one Validate call, so rules that compare files see every file at once.
    /// </summary>
    private static List<MonitorDiagnostic> Lint(params (string Source, string Text)[] files) =>
        MonitorValidator.Default.Validate(files.Select(f => new MonitorFile(f.Source, f.Text)).ToList()).Diagnostics.ToList();

    private static string Only(string text, string rule)
    {
        // Assert.Single fails if the text also raises any other diagnostic.
        var diagnostic = Assert.Single(Lint(("m.yaml", text)));
        Assert.Equal(rule, diagnostic.Rule);
        return diagnostic.ToString();
    }

    [Fact]
    public void YamlErrorsAreReportedWhereTheyStand()
    {
        Assert.Equal("m.yaml:2:1: : The file isn't valid YAML: While parsing a flow sequence, did not find expected ',' or ']'. Fix the YAML at this line. [yaml]", Only("a: [1\n", "yaml"));
        Assert.Equal("m.yaml:1:1: : The file is empty. Add one Monitor document. [yaml]", Only("", "yaml"));
        Assert.Equal("m.yaml:3:1: : The file holds 2 YAML documents. Put each monitor in its own file. [yaml]", Only("a: 1\n---\nb: 2\n", "yaml"));
    }

    [Fact]
    public void SchemaFailuresAreExplained()
    {
        var text = """
            apiVersion: monitors.sellevio/v1alpha1
            kind: Monitor
            metadata:
              name: Checkout_API
              owner: me
            spec:
              workspace: payments
              type: ftp
              interval: 1m
              regions: westeurope
              grpc: {}
            """;
        // The missing severity comes first, reported at the spec line with column 1. The other
        // findings follow in file order.
        var messages = Lint(("m.yaml", text)).Select(d => d.ToString()).ToList();

        Assert.Equal(
        [
            "m.yaml:6:1: /spec/severity: `severity` is missing. How urgent a failure is. Add it. [schema]",
            "m.yaml:4:3: /metadata/name: `name` is \"Checkout_API\", which isn't valid. The monitor's name: lowercase letters, digits and '-', starting and ending with a letter or digit, unique in its workspace. [schema]",
            "m.yaml:5:3: /metadata/owner: `owner` isn't a field of `metadata`. Check the spelling, or remove it. See docs/sellevio/reference/monitor-v1alpha1.md. [schema]",
            "m.yaml:8:3: /spec/type: `type` is \"ftp\". Use one of: http, websocket, grpc, heartbeat. [schema]",
            "m.yaml:10:3: /spec/regions: `regions` is text; it must be a list. The regions the monitor runs from, each listed once. [schema]",
            "m.yaml:11:3: /spec/grpc: `grpc` isn't allowed here. A grpc block configures a grpc probe; use it only with type: grpc. Remove it. [schema]",
        ], messages);

        // A probe type keeps the rules that pass under `not` and `if`; only the real failures are told.
        var probe = text.Replace("Checkout_API", "web").Replace("  owner: me\n", "").Replace("ftp", "grpc").Replace("grpc: {}", "http: {}");
        // After the edits, name, type and the removed owner are valid. Only the missing severity,
        // the scalar regions and the block that doesn't match the type remain, each one line
        // higher because the owner line is gone.
        Assert.Equal(
        [
            "m.yaml:5:1: /spec/severity: `severity` is missing. How urgent a failure is. Add it. [schema]",
            "m.yaml:9:3: /spec/regions: `regions` is text; it must be a list. The regions the monitor runs from, each listed once. [schema]",
            "m.yaml:10:3: /spec/http: `http` isn't allowed here. An http block configures an http probe; use it only with type: http. Remove it. [schema]",
        ], Lint(("m.yaml", probe)).Select(d => d.ToString()));
    }

    [Fact]
    public void IntervalMustBeFromHalfAMinuteToAnHour()
    {
        // 10s is below 30s and 90m is above 1h, so both are flagged.
        Assert.Contains("`interval` is 10s. Use a value from 30s to 1h. [interval-range]", Only(Monitor("a", "").Replace("1m", "10s"), "interval-range"));
        Assert.Contains("`interval` is 90m", Only(Monitor("a", "").Replace("1m", "90m"), "interval-range"));
        // Heartbeat monitors skip the check.
        Assert.Empty(Lint(("m.yaml", Monitor("a", "").Replace("1m", "10s").Replace("type: http", "type: heartbeat"))));
    }

    [Fact]
    public void QuorumCannotExceedTheRegions()
    {
        Assert.Equal(
            "m.yaml:11:3: /spec/quorum: `quorum` is 3, but only 2 regions are listed. Set `quorum` to 2 or less, or add a region. [quorum-regions]",
            Only(Monitor("a", "  quorum: 3"), "quorum-regions"));
    }

    [Fact]
    public void UrgentMonitorsNeedTwoRegions()
    {
        // sev2 with one region breaks the two-region minimum that the message states.
        var text = Monitor("a", "").Replace("sev3", "sev2").Replace("[westeurope, northeurope]", "[westeurope]");
        Assert.Contains("SEV2 Major monitors need at least 2 regions to raise an Outage; 1 is listed.", Only(text, "severity-regions"));
    }

    [Fact]
    public void SecretsAreReferencesAndPlaceholdersNameThem()
    {
        var text = Monitor("a", """
              secrets:
                TOKEN: hunter2
              http:
                headers:
                  Authorization: Bearer ${secrets.TOKEN}
                body: ${secrets.MISSING}
            """);
        var messages = Lint(("m.yaml", text)).Select(d => d.ToString()).ToList();

        Assert.Equal(
        [
            "m.yaml:12:5: /spec/secrets/TOKEN: Secret `TOKEN` must be a Key Vault reference, kv://<vault>/<secret>. Never put the value in the file. [secret-reference]",
            "m.yaml:16:5: /spec/http/body: `body` uses ${secrets.MISSING}, but `MISSING` isn't under `secrets`. Add it there, or fix the name. [secret-reference]",
        ], messages);
    }

    [Fact]
    public void NamesAreUniqueInAWorkspace()
    {
        // c.yaml reuses the name in another workspace and isn't flagged. Only the second file in
        // payments is flagged, and its message points back at a.yaml.
        var diagnostics = Lint(("a.yaml", Monitor("api", "")), ("b.yaml", Monitor("api", "")), ("c.yaml", Monitor("api", "", "other")));

        var diagnostic = Assert.Single(diagnostics);
        Assert.Equal("b.yaml:4:3: /metadata/name: Monitor api is also defined in a.yaml. Names are unique in workspace payments; rename one of them. [duplicate-name]", diagnostic.ToString());
    }

    [Fact]
    public void DependenciesMustExistAndFormNoCycle()
    {
        var missing = Lint(("a.yaml", Monitor("a", "  dependsOn: [b]")));
        Assert.Equal("a.yaml:11:15: /spec/dependsOn/0: `dependsOn` names b, which isn't a monitor in workspace payments. Add that monitor, or remove it from `dependsOn`. [dependency-missing]", Assert.Single(missing).ToString());
        // Monitors passed as existing satisfy a dependency without being among the files.
        var existing = new HashSet<MonitorKey> { new("payments", "b") };
        Assert.Empty(MonitorValidator.Default.Validate([new MonitorFile("a.yaml", Monitor("a", "  dependsOn: [b]"))], existing).Diagnostics);

        var self = Lint(("a.yaml", Monitor("a", "  dependsOn: [a]")));
        Assert.Equal("Monitor a depends on itself. Remove a from `dependsOn`.", Assert.Single(self).Message);

        // The files form c → a → b → c. One diagnostic is reported, on a.yaml, and the path starts
        // at a even though c.yaml is given first.
        var cycle = Lint(
            ("c.yaml", Monitor("c", "  dependsOn: [a]")),
            ("a.yaml", Monitor("a", "  dependsOn: [b]")),
            ("b.yaml", Monitor("b", "  dependsOn: [c]")));
        var found = Assert.Single(cycle);
        Assert.Equal(("a.yaml", "dependency-cycle"), (found.Source, found.Rule));
        Assert.Equal("`dependsOn` forms a cycle: a → b → c → a. Remove one of these dependencies.", found.Message);
    }

    [Fact]
    public void DurationsParseAndFormatAtTheirEdges()
    {
        Assert.True(Duration.TryParse("500ms", out var half));
        Assert.Equal(TimeSpan.FromMilliseconds(500), half);
        Assert.True(Duration.TryParse("2h", out var two));
        Assert.Equal("2h", Duration.Format(two));
        // Rejected in turn: empty, zero, a leading zero, a sign, no unit, a unit not accepted, no
        // number, and a value too large to hold.
        foreach (var bad in new[] { "", "0s", "05m", "+5s", "5", "5d", "ms", "99999999999999999999h" })
            Assert.False(Duration.TryParse(bad, out _), bad);

        // Format writes a whole number of a single unit. 90 seconds isn't a whole number of
        // minutes, so it stays "90s", and zero is written as "0ms".
        Assert.Equal("90s", Duration.Format(TimeSpan.FromSeconds(90)));
        Assert.Equal("0ms", Duration.Format(TimeSpan.Zero));
        Assert.Equal("1500ms", Duration.Format(TimeSpan.FromMilliseconds(1500.7)));
    }
}
