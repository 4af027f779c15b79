/*
 * Sets fixed caps on length and step count, the step cap being a long, and names the node kinds of
 * an expression tree.
 */
using System.Numerics;
using Corvus.Ecma262.RegularExpressions.Unicode;

namespace Corvus.Ecma262.RegularExpressions;

internal static class EcmaRegexLimits
{
    public const int MaxLength = 1_048_576;
    public const long MaxSteps = 2_000_000;
}

internal enum EcmaRegexNodeKind { Empty, Char, Set, Cat, Alt, Group, Repeat, Bol, Eol, LineStart, LineEnd, WordBoundary, NotWordBoundary, Look, Backref }
