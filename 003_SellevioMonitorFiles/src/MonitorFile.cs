namespace Sellevio.MonitorFiles;

/// <summary>
/// Where a monitor file lives, and its text.
/// </summary>
public sealed record MonitorFile(string Source, string Text);
