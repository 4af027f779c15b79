/*
 * Runs the lint command in-process against monitor files written to a fresh temporary folder, and
 * checks exit codes, text output and SARIF output. Lint captures both writers, and Write creates
 * any subfolders before writing a file. xUnit creates a new class instance for each test, so each
 * test gets its own folder, which Dispose removes.
 */
using System.Text.Json;
using Sellevio.Cli;

namespace Tests.Sellevio;

public sealed class LintCommandTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("sellevio-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private (int Code, string Output, string Error) Lint(params string[] args)
    {
        StringWriter output = new(), error = new();
        var code = LintCommand.Run(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    private string Write(string relative, string text)
    {
        var path = Path.Combine(_folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void TextLintsFoldersInOrderAndFailsOnErrors()
    {
        Write("b/web.yml", MonitorFilesTests.Monitor("web", "  dependsOn: [gone]"));
        Write("a.yaml", MonitorFilesTests.Monitor("api", "").Replace("1m", "10s"));
        Write("notes.txt", "not a monitor");

        var (code, output, _) = Lint(_folder);

        // The dependency-missing finding is only a warning (see the next test), so exit code 1
        // comes from the interval-range error. notes.txt yields no output.
        Assert.Equal(1, code);
        // a.yaml is listed before b/web.yml, and each line takes the form path:line:column:
        // pointer: message [rule].
        Assert.Equal(
            [$"{_folder}/a.yaml:8:3: /spec/interval: `interval` is 10s. Use a value from 30s to 1h. [interval-range]",
             $"{_folder}/b/web.yml:11:15: /spec/dependsOn/0: `dependsOn` names gone, which isn't a monitor in workspace payments. Add that monitor, or remove it from `dependsOn`. [dependency-missing]"],
            output.TrimEnd().Split(Environment.NewLine));
    }

    [Fact]
    public void WarningsAloneExitZeroAndSarifPointsAtTheLines()
    {
        var file = Write("web.yaml", MonitorFilesTests.Monitor("web", "  dependsOn: [gone]"));

        var (code, output, _) = Lint("--format", "sarif", file);

        Assert.Equal(0, code);
        var run = JsonDocument.Parse(output).RootElement.GetProperty("runs")[0];
        var result = Assert.Single(run.GetProperty("results").EnumerateArray());
        Assert.Equal("warning", result.GetProperty("level").GetString());
        Assert.Equal(7, result.GetProperty("ruleIndex").GetInt32());
        var location = result.GetProperty("locations")[0].GetProperty("physicalLocation");
        Assert.Equal(file, location.GetProperty("artifactLocation").GetProperty("uri").GetString());
        Assert.Equal(11, location.GetProperty("region").GetProperty("startLine").GetInt32());
        Assert.Equal(15, location.GetProperty("region").GetProperty("startColumn").GetInt32());
    }

    [Fact]
    public void UsageProblemsExitTwo()
    {
        // With no arguments, the usage text goes to the error writer and the output writer stays
        // empty.
        Assert.Equal((2, "", LintCommand.Usage + Environment.NewLine), Lint());
        Assert.Equal(2, Lint("--format", "xml", _folder).Code);
        Assert.Equal(2, Lint(Path.Combine(_folder, "missing.yaml")).Code);
        // Main also returns 2 for the "check" command given a folder.
        Assert.Equal(2, Program.Main(["check", _folder]));
    }
}
