/*
 * Holds the results of checking monitor files: the monitors that were accepted, each keyed by
 * workspace and name with its JSON document, and the diagnostics that were found, each tagged with
 * one of the rule identifiers.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Sellevio.MonitorFiles;

public static class MonitorRules
{
    /// <summary>
    /// Lists all nine rule constants in the order they are declared below.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Yaml,
        Schema,
        IntervalRange,
        QuorumRegions,
        SeverityRegions,
        SecretReference,
        DuplicateName,
        DependencyMissing,
        DependencyCycle
    ];

    public const string Yaml = "yaml";
    public const string Schema = "schema";
    public const string IntervalRange = "interval-range";
    public const string QuorumRegions = "quorum-regions";
    public const string SeverityRegions = "severity-regions";
    public const string SecretReference = "secret-reference";
    public const string DuplicateName = "duplicate-name";
    public const string DependencyMissing = "dependency-missing";
    public const string DependencyCycle = "dependency-cycle";
}

public sealed record MonitorKey(string Workspace, string Name)
{
    /// <summary>
    /// Joins the two parts with a slash, so workspace "prod" and name "api" give "prod/api".
    /// </summary>
    public override string ToString() => Workspace + "/" + Name;
}

public sealed record ValidMonitor(string Source, MonitorKey Key, JsonElement Document);

public sealed record MonitorDiagnostic(
    string Source,
    string Location,
    int Line,
    int Column,
    string Rule,
    string Message)
{
    /// <summary>
    /// Prints source, line, column, location, message and rule, for example "a.yaml:3:5: loc: msg
    /// [schema]".
    /// </summary>
    public override string ToString() => $"{Source}:{Line}:{Column}: {Location}: {Message} [{Rule}]";
}

public sealed record MonitorValidation(
    IReadOnlyList<ValidMonitor> Monitors,
    IReadOnlyList<MonitorDiagnostic> Diagnostics)
{
    /// <summary>
    /// A result with zero monitors and no diagnostics still counts as valid.
    /// </summary>
    public bool IsValid => Diagnostics.Count == 0;
}
