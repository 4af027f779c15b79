/*
 * Defines the opcodes of a matching program and the contract an input encoding fulfils, generic
 * over the code-unit type. Positions and widths in the contract count TUnit elements of the input
 * span, while decoded characters come back as int so every encoding shares one character
 * representation. Also declares a shape classification and a cursor of paired range bounds.
 */
using System.Buffers;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using CharSet = Corvus.Ecma262.RegularExpressions.CharSet;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Byte-sized opcodes; each op ending in Back pairs with a forward op of the same stem, and the
/// Fold ops sit beside their plain forms.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public enum Op : byte
{
    Char, CharBack, Set, SetBack, Lit, Fail,
    Bol, Eol, WordBoundary, NotWordBoundary, LineStart, LineEnd,
    WordBoundaryFold, NotWordBoundaryFold,
    Jmp, Split, SaveTmp, Capture, Clear,
    Backref, BackrefBack, BackrefFold, BackrefFoldBack,
    BackrefUnits, BackrefUnitsBack,
    Look, LookOk, LookFail,
    Rep, RepLazy,
    LoopInit, Loop, LoopIter,
    Match,
}

/// <summary>
/// TUnit must be unmanaged to live in spans as plain values, and IEquatable is what
/// SearchValues&lt;TUnit&gt; requires for Members and NonMembers.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface ITextEncoding<TUnit>
    where TUnit : unmanaged, IEquatable<TUnit>
{
    int Unit(ReadOnlySpan<TUnit> input, int pos);
    /// <summary>
    /// Decode returns the character starting at pos as an int and reports through width how many
    /// units it spans; DecodeBefore does the same for the character ending at pos.
    /// </summary>
    int Decode(ReadOnlySpan<TUnit> input, int pos, out int width);
    int DecodeBefore(ReadOnlySpan<TUnit> input, int pos, out int width);
    int UnitAt(ReadOnlySpan<TUnit> input, int pos, out int width);
    int UnitBefore(ReadOnlySpan<TUnit> input, int pos, out int width);
    bool IsLineTerminatorAt(ReadOnlySpan<TUnit> input, int pos);
    bool IsLineTerminatorBefore(ReadOnlySpan<TUnit> input, int pos);
    bool LiteralAt(ReadOnlySpan<TUnit> input, int pos, Program program, int lit, out int width);
    int IndexOfPrefix(ReadOnlySpan<TUnit> input, int from, Program program);
    int IndexOfRequired(ReadOnlySpan<TUnit> input, int from, Program program);
    int NextStart(ReadOnlySpan<TUnit> input, int pos);
    int AdvanceUnit(ReadOnlySpan<TUnit> input, int pos);
    /// <summary>
    /// These build SearchValues from a CharSet, matching either its members or everything outside
    /// it.
    /// </summary>
    SearchValues<TUnit> Members(CharSet set);
    SearchValues<TUnit> NonMembers(CharSet set);
    TUnit AsciiUnit(int c);
    int IndexOfCandidate(ReadOnlySpan<TUnit> input, int from, CharSet set, bool small);
    int AlignStart(ReadOnlySpan<TUnit> input, int pos, bool units);
    int IndexOfCasePrefix(ReadOnlySpan<TUnit> input, int from, Program program);
    bool HasCaseNeedle(Program program);
    int CaseLength(Program program);
    int CaseWindow(Program program);
    bool HasCaseExtras(Program program);
    int IndexOfCaseExtra(ReadOnlySpan<TUnit> input, int from, int limit, Program program);
    /// <summary>
    /// Quick is passed by ref, so an implementation may update the caller's copy.
    /// </summary>
    int LastAllowed(ReadOnlySpan<TUnit> input, int from, int to, ref Quick quick);
    int IndexOfAfterLoop(ReadOnlySpan<TUnit> input, int from, Program program);
    int RequiredOffset(Program program);
    int PrefixLength(Program program);
    int IndexOfAnyNeedle(ReadOnlySpan<TUnit> input, int from, Program program);
    int IndexOfAlternation(ReadOnlySpan<TUnit> input, int from, AlternationSearch alternation);
    /// <summary>
    /// This overload also reports the matched length through an out parameter.
    /// </summary>
    int IndexOfAlternation(ReadOnlySpan<TUnit> input, int from, AlternationSearch alternation, out int length);
    int AlternativeAt(ReadOnlySpan<TUnit> input, int pos, AlternationSearch alternation, bool units);
    bool HasAlternativeExtras(AlternationSearch alternation);
    int IndexOfAlternativeExtra(ReadOnlySpan<TUnit> input, int from, int limit, AlternationSearch alternation);
    int AlternativeWindow(AlternationSearch alternation);
    int WalkBack(ReadOnlySpan<TUnit> input, int from, int count, int floor, bool units);
}

/// <summary>
/// None is the zero value, so a default SimpleShape is None.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public enum SimpleShape : byte { None, Literal, Set, CaseLiteral, Sequence, Loop, LiteralAlternation }

[EditorBrowsable(EditorBrowsableState.Never)]
public struct ScanCursor
{
    public int RareFrom;
    public int RareTo;
    public int ExtraFrom;
    public int ExtraTo;
}
