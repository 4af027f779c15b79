/*
 * Runs lint on the remaining arguments; anything else prints usage and returns 2.
 */
namespace Sellevio.Cli;

internal static class Program
{
    public static int Main(string[] args) =>
        args is ["lint", .. var rest] ? LintCommand.Run(rest, Console.Out, Console.Error) : LintCommand.Fail(Console.Error);
}
