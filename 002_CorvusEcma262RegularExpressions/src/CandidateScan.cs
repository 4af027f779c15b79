/*
 * Declares three callback shapes that receive a match, one returning a string and two writing into
 * a buffer writer over char or UTF-8 byte input, plus small scan-state and outcome types hidden
 * from editors.
 */
using System.Buffers;
using System.ComponentModel;

namespace Corvus.Ecma262.RegularExpressions;

public delegate string MatchEvaluator(Match match);
public delegate void SpanMatchEvaluator(ReadOnlySpan<char> input, ValueMatch match, ReadOnlySpan<ValueCapture> captures, IBufferWriter<char> destination);
public delegate void Utf8MatchEvaluator(ReadOnlySpan<byte> utf8, ValueMatch match, ReadOnlySpan<ValueCapture> captures, IBufferWriter<byte> destination);

[EditorBrowsable(EditorBrowsableState.Never)]
public struct CandidateScan
{
    /// <summary>
    /// Kind holds one of these constants; its default of zero matches none of them, so a fresh
    /// struct has no kind set.
    /// </summary>
    public const int Alternation = 1;
    public const int Fixed = 2;
    public const int First = 3;
    public const int Emitted = 4;

    public int Kind;
    public int Next;
    public int Floor;
    public int Last;
    public int LastChar;
    public int LastWidth;
}

[EditorBrowsable(EditorBrowsableState.Never)]
public enum MatchStop : byte
{
    None,
    Time,
    Memory,
}

internal enum DfaResult : byte
{
    NoMatch,
    Match,
    Bail,
}
