/*
 * Turns lint findings into one SARIF 2.1.0 log string. Write emits a single run whose driver lists
 * every id in MonitorRules.All, in that order, with a description and a default level, then one
 * result per finding. Each result refers back into that rules array through IndexOf, which scans
 * the same list, so rule positions and indices stay in step. RuleDescriptions must hold every id
 * in MonitorRules.All, or the lookup while writing the rules throws KeyNotFoundException.
 */
using System.Text;
using System.Text.Json;
using Sellevio.MonitorFiles;

namespace Sellevio.Cli;

/// <summary>
/// SARIF v2.1.0 output for CI integrations (GitHub code scanning, Azure DevOps).
/// Hand-rolled with <see cref="Utf8JsonWriter"/>; output is deterministic, so it can be
/// committed or diffed like any other artifact.
/// </summary>
internal static class Sarif
{
    public const string SchemaUri = "https://docs.oasis-open.org/sarif/sarif/v2.1.0/errata01/os/schemas/sarif-schema-2.1.0.json";

    /// <summary>
    /// Rule <c>helpUri</c>. Points at the monitors-as-code reference.
    /// </summary>
    private const string HelpUri = "https://monitors.example/docs/reference/monitor-v1alpha1.md";

    /// <summary>
    /// Ordinal keys must match the MonitorRules ids exactly; the rules loop indexes this dictionary
    /// directly and does not fall back on a missing entry.
    /// </summary>
    private static readonly Dictionary<string, string> RuleDescriptions = new(StringComparer.Ordinal)
    {
        [MonitorRules.Yaml] = "The file is readable YAML with one document.",
        [MonitorRules.Schema] = "The file matches the monitor.v1alpha1 JSON Schema.",
        [MonitorRules.IntervalRange] = "interval is from 30s to 1h.",
        [MonitorRules.QuorumRegions] = "quorum is at most the number of regions.",
        [MonitorRules.SeverityRegions] = "sev1 and sev2 monitors have at least 2 regions.",
        [MonitorRules.SecretReference] = "Secrets are Key Vault references, and every placeholder names a declared secret.",
        [MonitorRules.DuplicateName] = "A monitor name is used once per workspace.",
        [MonitorRules.DependencyMissing] = "Every dependsOn entry is a monitor in the same workspace.",
        [MonitorRules.DependencyCycle] = "Dependencies form no cycle.",
    };

    /// <summary>
    /// Each finding deconstructs into a diagnostic and its level; the level written per result can
    /// differ from the rule's default level.
    /// </summary>
    public static string Write(List<LintCommand.Finding> findings, string version)
    {
        using var stream = new MemoryStream();
        // The writer lives in an inner using block so that it is disposed, and so flushed, before
        // the stream is read at the end; reading earlier could return truncated JSON.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("$schema", SchemaUri);
            writer.WriteString("version", "2.1.0");
            writer.WriteStartArray("runs");
            writer.WriteStartObject();

            writer.WriteStartObject("tool");
            writer.WriteStartObject("driver");
            writer.WriteString("name", "sellevio");
            // Splitting on '+' drops build metadata, so "1.4.0+a1b2" becomes "1.4.0"; a version
            // without '+' passes through unchanged.
            writer.WriteString("semanticVersion", version.Split('+')[0]);
            writer.WriteString("informationUri", HelpUri);
            writer.WriteStartArray("rules");
            foreach (var rule in MonitorRules.All)
            {
                writer.WriteStartObject();
                writer.WriteString("id", rule);
                writer.WriteStartObject("shortDescription");
                writer.WriteString("text", RuleDescriptions[rule]);
                writer.WriteEndObject();
                writer.WriteString("helpUri", HelpUri);
                writer.WriteStartObject("defaultConfiguration");
                // dependency-missing is a warning; every other rule gates.
                writer.WriteString("level", rule == MonitorRules.DependencyMissing ? "warning" : "error");
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteEndObject();

            writer.WriteStartArray("results");
            // Results appear in the order of the findings list, so the output is only as stable as
            // that order.
            foreach (var (d, level) in findings)
            {
                writer.WriteStartObject();
                writer.WriteString("ruleId", d.Rule);
                // The index is the rule's position in the rules array written above, since both
                // come from MonitorRules.All.
                writer.WriteNumber("ruleIndex", IndexOf(d.Rule));
                // Any level other than Error is written as "warning".
                writer.WriteString("level", level == LintCommand.Level.Error ? "error" : "warning");
                writer.WriteStartObject("message");
                writer.WriteString("text", d.Message);
                writer.WriteEndObject();

                writer.WriteStartArray("locations");
                writer.WriteStartObject();
                writer.WriteStartObject("physicalLocation");
                writer.WriteStartObject("artifactLocation");
                // EscapeDataString would encode '/' as %2F, which SARIF consumers
                // treat literally - restore the path separators.
                writer.WriteString("uri", Uri.EscapeDataString(d.Source).Replace("%2F", "/", StringComparison.Ordinal));
                writer.WriteString("uriBaseId", "%SRCROOT%");
                writer.WriteEndObject();
                writer.WriteStartObject("region");
                writer.WriteNumber("startLine", Math.Max(d.Line, 1));
                writer.WriteNumber("startColumn", Math.Max(d.Column, 1));
                writer.WriteEndObject();
                writer.WriteEndObject();
                // An empty Location leaves out logicalLocations entirely rather than writing an
                // empty name.
                if (d.Location.Length > 0)
                {
                    writer.WriteStartArray("logicalLocations");
                    writer.WriteStartObject();
                    writer.WriteString("fullyQualifiedName", d.Location);
                    writer.WriteString("kind", "member");
                    writer.WriteEndObject();
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
                writer.WriteEndArray();

                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The trailing newline ends the file with a line break.
        return Encoding.UTF8.GetString(stream.ToArray()) + '\n';
    }

    /// <summary>
    /// Linear search, so the result matches the rule's position in the emitted rules array; returns
    /// -1 when the rule is not listed.
    /// </summary>
    private static int IndexOf(string rule)
    {
        for (var i = 0; i < MonitorRules.All.Count; i++)
        {
            if (MonitorRules.All[i] == rule)
            {
                return i;
            }
        }
        return -1;
    }
}
