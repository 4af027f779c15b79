/*
 * Parses the lint arguments, expands folders into their YAML files, validates all files in one
 * batch, and prints the diagnostics as plain lines or as one SARIF document. Each diagnostic
 * becomes a finding whose level sets the exit code: a missing dependency is a warning, every other
 * rule an error. Argument errors print the usage line and return 2 before any file is read.
 */
using System.Reflection;
using Sellevio.MonitorFiles;

namespace Sellevio.Cli;

/// <summary>
/// <c>sellevio lint [--format text|sarif] PATH...</c>: validates monitor files and folders of them
/// in one batch.
/// </summary>
internal static class LintCommand
{
    public const string Usage = "usage: sellevio lint [--format text|sarif] PATH...";

    public enum Level
    {
        Error,
        Warning,
    }

    public sealed record Finding(MonitorDiagnostic Diagnostic, Level Level);

    /// <summary>Exit code 1 when any finding is an error, 0 otherwise, 2 for a usage problem.</summary>
    public static int Run(IReadOnlyList<string> args, TextWriter output, TextWriter error)
    {
        var format = "text";
        var paths = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            // --format is taken only with text or sarif after it; a missing or other value leaves
            // --format to the next branch, where its leading dash fails with usage.
            if (args[i] == "--format" && i + 1 < args.Count && args[i + 1] is "text" or "sarif")
                format = args[++i];
            else if (args[i].StartsWith('-') || !(File.Exists(args[i]) || Directory.Exists(args[i])))
                return Fail(error);
            else
                paths.Add(args[i]);
        }

        // A valid --format with no paths still prints usage.
        if (paths.Count == 0)
            return Fail(error);

        // A folder contributes its *.yaml and *.yml files, recursively, in ordinal order.
        var files = paths
            .SelectMany<string, string>(p => Directory.Exists(p)
                ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".yaml", StringComparison.Ordinal) || f.EndsWith(".yml", StringComparison.Ordinal))
                    .Order(StringComparer.Ordinal)
                : [p])
            .Select(f => new MonitorFile(f.Replace('\\', '/'), File.ReadAllText(f)))
            .ToList();

        // Only DependencyMissing is downgraded, so a run whose findings are all of that rule exits
        // 0.
        var findings = MonitorValidator.Default.Validate(files).Diagnostics
            .Select(d => new Finding(d, d.Rule == MonitorRules.DependencyMissing ? Level.Warning : Level.Error))
            .ToList();

        if (format == "sarif")
        {
            // Falls back to 0.0.0 where the assembly carries no informational version.
            var version = typeof(LintCommand).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            output.Write(Sarif.Write(findings, version));
        }
        else
        {
            foreach (var finding in findings)
                output.WriteLine(finding.Diagnostic.ToString());
        }

        return findings.Any(f => f.Level == Level.Error) ? 1 : 0;
    }

    public static int Fail(TextWriter error)
    {
        error.WriteLine(Usage);
        return 2;
    }
}
