namespace Corvus.Ecma262.RegularExpressions;

/// <summary>The text a group captured. A capture given a negative index is empty, at index 0.</summary>
public class Capture
{
    private readonly string text;
    private string? value;

    internal Capture(string text, int index, int length)
    {
        this.text = text;
        // A negative index marks a group that did not take part, and it yields an empty capture at
        // 0.
        this.Index = index < 0 ? 0 : index;
        // The length is ignored in that case so Value and ValueSpan never slice out of range.
        this.Length = index < 0 ? 0 : length;
    }

    public int Index { get; }

    public int Length { get; }

    /// <summary>The captured text, taken on first use and then kept.</summary>
    public string Value => this.value ??= this.Length == 0 ? string.Empty : this.text.Substring(this.Index, this.Length);

    /// <summary>The captured text as a span over the searched string — the zero-copy counterpart of <see cref="Value"/> for callers
    /// that use it immediately (compare, hash, copy into their own buffer).</summary>
    public ReadOnlySpan<char> ValueSpan => this.text.AsSpan(this.Index, this.Length);

    internal string Text => this.text;

    public override string ToString() => this.Value;
}
