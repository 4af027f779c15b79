/*
 * Finds matches of a compiled Program in JavaScript text held as UTF-16 chars or as UTF-8 bytes.
 * IsMatch, Match and the MatchWith overloads send a program that has a simple shape, and no
 * generated runner owning its search, to Simple, which finds the match with the encoding's span
 * searches alone. Every other program is reset by Prepare and then searched. Each anchored attempt
 * goes through Run: the generated runner, the anchored automaton, or else the backtracking loop in
 * Interpret, which hands every failure to Backtrack. A pooled MatchState carries the captures,
 * loop counters, stack, step budget, failure-cache bits and the spans already known to hold no
 * extras or rare terminators; when a program uses a cursor, LoadCursor and SaveCursor bracket each
 * draw so that a later call can resume.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// The interpreter and the scan drivers.  Everything below is written once over
/// the code-unit type: JavaScript strings are UTF-16, the byte form is those
/// strings encoded as UTF-8, and the two differ only in how a character is
/// fetched and how many units it takes.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static partial class Matcher
{
    /// <summary>How many instructions run between reads of the clock.</summary>
    public const long CheckEvery = 4096;

    /// <summary>The deepest the backtracking stack may grow.</summary>
    public const int MaxStack = 1 << 20;

    /// <summary>The largest failure cache one match will keep.</summary>
    public const int MaxMemoWords = 1 << 20;

    /// <summary>Work units of realistic memoisation headroom per input position.</summary>
    public const int MemoStepsPerPosition = 64;

    private const int ReverseWindow = 62;

    /// <summary>The deepest the stack may grow with failure marks counted.</summary>
    public const int MaxMarkDepth = MaxStack / 2;

    /// <summary>The distance a lazy scan works ahead between terminator searches.</summary>
    private const int CursorChunk = 0x10000;

    /// <summary>Tests whether the pattern matches at or after <paramref name="start"/>, without captures.</summary>
    /// <returns>Whether the pattern matched.</returns>
    public static bool IsMatch<TUnit, TEncoding>(
        Program p, ReadOnlySpan<TUnit> input, int start, bool sticky, TimeSpan limit,
        out MatchStop stop)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The pattern `is not { OwnsSearch: true }` is true both when there is no runner and when
        // the runner does not own the search, so either case takes the shortcut.
        if (p.Shape != SimpleShape.None && p.Runner is not { OwnsSearch: true })
        {
            // Simple reads no clock and keeps no step count, so this path never reports a stop.
            stop = MatchStop.None;
            // Passing a null state means ExtrasClear never reports a span as clear, ExtrasTo scans
            // only up to the limit, and EndOfLine keeps no record of what it scanned. Both ends of
            // the match are discarded.
            return Simple<TUnit, TEncoding>(p, null, input, start, sticky, out _, out _);
        }

        // The state comes from a pool. The try/finally pairs Acquire with Release, so the state
        // goes back to the pool even when the search throws.
        MatchState st = MatchState.Acquire();
        try
        {
            // Prepare has to run before Search. It sizes the capture and counter arrays to this
            // program, sets every group to -1, and resets the step budget, the deadline and the
            // failure-cache flags.
            Prepare(st, p, input.Length, limit);
            // A default CandidateScan is made for this call only, so nothing the search records in
            // it outlives the call.
            var none = default(CandidateScan);
            bool found = Search<TUnit, TEncoding>(
                p, st, input, start, sticky, ref none, out _, out _);
            stop = st.Stop;
            // A search that ended because of the clock or the stack limit counts as no match. The
            // stop value tells the caller which of these happened.
            return found && stop == MatchStop.None;
        }
        finally { st.Release(); }
    }

    /// <summary>Runs one match at <paramref name="start"/>, filling <paramref name="captures"/>.</summary>
    /// <returns>Whether the pattern matched.</returns>
    public static bool Match<TUnit, TEncoding>(
        Program p, ReadOnlySpan<TUnit> input, int start, bool sticky, TimeSpan limit,
        Span<int> captures, out MatchStop stop)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // This is the same shortcut as in IsMatch. Only captures[0] and captures[1] are written,
        // and Simple sets both to -1 when nothing matches. The group slots are left untouched.
        if (p.Shape != SimpleShape.None && p.Runner is not { OwnsSearch: true })
        {
            stop = MatchStop.None;
            return Simple<TUnit, TEncoding>(
                p, null, input, start, sticky, out captures[0], out captures[1]);
        }

        // The state is released in the finally block, so captures must be copied out before this
        // method returns. MatchWith does that copy.
        MatchState st = MatchState.Acquire();
        try
        {
            // A default cursor starts with nothing remembered, and whatever MatchWith saves into
            // it is dropped when this call ends.
            var cursor = default(ScanCursor);
            return MatchWith<TUnit, TEncoding>(
                st, ref cursor, p, input, start, sticky, limit, captures, out stop);
        }
        finally { st.Release(); }
    }

    /// <summary>Runs one match at <paramref name="start"/>, setting up before the search and saving after.</summary>
    /// <returns>Whether the pattern matched.</returns>
    public static bool MatchWith<TUnit, TEncoding>(
        MatchState st, ref ScanCursor cursor,
        Program p, ReadOnlySpan<TUnit> input, int start, bool sticky, TimeSpan limit,
        Span<int> captures, out MatchStop stop)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The throwaway scan lets callers that do not resume draws use the same path as those that
        // do.
        var none = default(CandidateScan);
        return MatchWith<TUnit, TEncoding>(
            st, ref cursor, ref none, p, input, start, sticky, limit, captures, out stop);
    }

    /// <summary>Runs one match at <paramref name="start"/>, setting up before
    /// the search and saving after, and leaving where it stopped looking for the
    /// next draw to resume from.</summary>
    /// <returns>Whether the pattern matched.</returns>
    public static bool MatchWith<TUnit, TEncoding>(
        MatchState st, ref ScanCursor cursor, ref CandidateScan scan,
        Program p, ReadOnlySpan<TUnit> input, int start, bool sticky, TimeSpan limit,
        Span<int> captures, out MatchStop stop)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Kind is cleared before each draw, so a scan kind set by an earlier call does not carry
        // into this search.
        scan.Kind = 0;
        // Only a program that uses the cursor loads it and saves it back. For any other program
        // the cursor is left alone.
        bool resume = p.UsesCursor;
        if (resume)
        {
            // The cursor is loaded before either path runs, so Simple and Search both see the
            // extras and rare-terminator spans found by earlier draws over the same input.
            st.LoadCursor(in cursor);
        }

        if (p.Shape != SimpleShape.None && p.Runner is not { OwnsSearch: true })
        {
            stop = MatchStop.None;
            // Unlike IsMatch and Match, this path passes the state, so the clear spans that Simple
            // finds are kept in it. SaveCursor then carries them forward to the next draw.
            bool done = Simple<TUnit, TEncoding>(
                p, st, input, start, sticky, out captures[0], out captures[1]);
            if (resume)
            {
                // The cursor is saved whether or not Simple matched, so even a failed draw passes
                // on what it learned.
                st.SaveCursor(ref cursor);
            }

            return done;
        }

        // The full path resets the state on every draw, so captures and loop counts from the
        // previous draw never leak into this one.
        Prepare(st, p, input.Length, limit);
        // Search reports the whole match through from and to, and the group positions through
        // st.Caps.
        bool found = Search<TUnit, TEncoding>(
            p, st, input, start, sticky, ref scan, out int from, out int to);
        if (resume)
        {
            st.SaveCursor(ref cursor);
        }

        stop = st.Stop;
        // On failure the caller's captures span is not written, so it may still hold values from
        // an earlier call.
        if (!found || stop != MatchStop.None)
        {
            return false;
        }

        // In the layout used here, slots 0 and 1 hold the whole match and group g holds slots 2 +
        // 2g and 3 + 2g, with -1 for a group that took no part. A program with 2 groups therefore
        // needs a span of at least 6 ints.
        captures[0] = from;
        captures[1] = to;
        int[] caps = st.Caps;
        for (int i = 0; i < 2 * p.Groups; i++)
        {
            captures[2 + i] = caps[i];
        }

        return true;
    }

    /// <summary>
    /// Matches and reports no captures, which is all that a boolean form needs.
    /// </summary>
    public static bool Simple<TUnit, TEncoding>(
        Program p, MatchState? st, ReadOnlySpan<TUnit> input, int start, bool sticky,
        out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Each shape case returns at the first match it finds, scanning forward from start. When
        // sticky is set, only a match beginning exactly at start counts. On failure from and to
        // stay at -1.
        var enc = default(TEncoding);
        from = -1;
        to = -1;
        int len = input.Length;
        switch (p.Shape)
        {
            case SimpleShape.Literal:
            {
                // IndexOfPrefix finds the first occurrence at or after start. When sticky, a later
                // occurrence is a failure rather than a place to move to.
                int at = enc.IndexOfPrefix(input, start, p);
                if (at < 0 || (sticky && at != start))
                {
                    return false;
                }

                from = at;
                // PrefixLength is measured in the encoding's units, so to uses the same units as
                // at. A three-letter ASCII literal found at 5 gives from 5 and to 8 in either
                // form.
                to = at + enc.PrefixLength(p);
                return true;
            }

            case SimpleShape.Set:
            {
                // The match is a single character from the set, and its width may be more than one
                // unit.
                CharSet set = p.ShapeSet!;
                bool units = p.Units;
                for (int pos = start; pos < len;)
                {
                    // A non-sticky scan jumps straight to the next candidate. A sticky scan tests
                    // only the character at start.
                    if (!sticky)
                    {
                        int at = enc.IndexOfCandidate(input, pos, set, p.FirstIsSmall);
                        if (at < 0)
                        {
                            return false;
                        }

                        // The candidate search reports a unit index. AlignStart turns it into the
                        // start that is actually tried, and that start may be len, hence the check
                        // that follows.
                        pos = enc.AlignStart(input, at, units);
                        if (pos >= len)
                        {
                            return false;
                        }
                    }

                    // An ASCII unit is its own character. A unit of 0x80 or above is read again as
                    // a whole character, by UnitAt in units mode or by Decode otherwise, and width
                    // becomes its length. In UTF-8, for example, é is the bytes C3 A9, which
                    // decode to 0xE9 with width 2.
                    int c = enc.Unit(input, pos);
                    int width = 1;
                    if (c >= 0x80)
                    {
                        c = units ? enc.UnitAt(input, pos, out width) : enc.Decode(input, pos, out width);
                    }

                    if (set.Contains(c))
                    {
                        from = pos;
                        to = pos + width;
                        return true;
                    }

                    // Sticky matching stops at the first character that is not in the set.
                    if (sticky)
                    {
                        return false;
                    }

                    // The scan moves on by the character's width, not by one unit, so the next
                    // read starts on a character boundary.
                    pos += width;
                }

                return false;
            }

            case SimpleShape.Loop:
            {
                // A loop that may match nothing matches at the start itself and
                // runs as far as its set reaches; otherwise the first member
                // found opens the run.
                CharSet set = p.ShapeSet!;
                bool units = p.Units;
                // The minimum count is read from the first instruction of the program.
                int min = p.Insts[0].Min;
                int pos = start;
                // With a minimum of zero the match always begins at start, even when the character
                // there is outside the set. For a* at a "b", from and to both equal start.
                if (min == 0)
                {
                    from = pos;
                    // The end is found in one of four ways: an empty match at the end of the
                    // input; len when the set holds every ASCII unit and all non-ASCII characters;
                    // the next line terminator when the set is a line rest; and otherwise
                    // EndOfRun.
                    to = pos >= len
                        ? pos
                        : set.Ascii0 == ulong.MaxValue && set.Ascii1 == ulong.MaxValue && set.HoldsAllNonAscii(units)
                            ? len
                            : set.IsLineRest
                                ? EndOfLine<TUnit, TEncoding>(st, input, pos)
                                : EndOfRun<TUnit, TEncoding>(set, input, pos, units);
                    return true;
                }

                // As an example, with the set [ab] over "xxab", the candidate search lands at 2,
                // the run extends to 4, and the match is from 2 to 4.
                while (pos < len)
                {
                    if (!sticky)
                    {
                        int at = enc.IndexOfCandidate(input, pos, set, p.FirstIsSmall);
                        if (at < 0)
                        {
                            return false;
                        }

                        pos = enc.AlignStart(input, at, units);
                        if (pos >= len)
                        {
                            return false;
                        }
                    }

                    int c = enc.Unit(input, pos);
                    int width = 1;
                    if (c >= 0x80)
                    {
                        c = units ? enc.UnitAt(input, pos, out width) : enc.Decode(input, pos, out width);
                    }

                    if (set.Contains(c))
                    {
                        from = pos;
                        // The run is extended from just after the first member, which has already
                        // been checked.
                        to = set.IsLineRest
                            ? EndOfLine<TUnit, TEncoding>(st, input, pos + width)
                            : EndOfRun<TUnit, TEncoding>(set, input, pos + width, units);
                        return true;
                    }

                    if (sticky)
                    {
                        return false;
                    }

                    pos += width;
                }

                return false;
            }

            case SimpleShape.Sequence:
            case SimpleShape.LiteralAlternation:
            {
                // Both shapes share the same loop. A Sequence is checked one character per
                // instruction, and an alternation is checked by AlternativeEnd, or by the length
                // the needle measured.
                bool units = p.Units;
                while (start < len)
                {
                    // A hitLength of -1 means no length is known. Only the alternation search
                    // fills it in, with the length of the literal it found.
                    int hitLength = -1;
                    if (!sticky)
                    {
                        AlternationSearch? alternation = p.Alternation;
                        // A program without an alternation searches for any of its needles. One
                        // with an alternation uses the alternation search, which also reports how
                        // long the hit is.
                        int at = alternation == null
                            ? enc.IndexOfAnyNeedle(input, start, p)
                            : enc.IndexOfAlternation(input, start, alternation, out hitLength);

                        // A result of -2 sends the search to the first-character set instead of to
                        // a needle hit.
                        if (at == -2)
                        {
                            at = enc.IndexOfCandidate(input, start, p.First!, p.FirstIsSmall);
                        }
                        else if (alternation is { Forms: not null } && enc.HasAlternativeExtras(alternation))
                        {
                            // Forms the needle cannot place may begin before its
                            // hit, so a gated start within the window ahead of the
                            // hit is tried first.
                            int window = enc.AlternativeWindow(alternation);
                            // When there is no hit at all, extras are looked for up to the end of
                            // the input. Otherwise they are looked for only up to one window past
                            // the hit.
                            int limit = at < 0 ? len : Math.Min(len, at + window);
                            int gated = -1;
                            // When the state already knows that the span from start to limit holds
                            // no extra, the extra search is skipped completely.
                            if (!ExtrasClear(st, start, limit))
                            {
                                // The extra search begins past any span already known to be clear
                                // and runs to a chunk ahead. ExtrasSeen records what was scanned
                                // and returns the extra only if it lies before the limit.
                                int pfrom = ExtrasFrom(st, start);
                                int pto = ExtrasTo(st, start, limit, len);
                                gated = ExtrasSeen(st, start, pto,
                                    enc.IndexOfAlternativeExtra(input, pfrom, pto, alternation), limit);
                            }

                            // The gated window is taken when there is no hit, or when the window
                            // opens before the hit. For example, with a window of 4, an extra at
                            // 10 and a hit at 12, 10 - 4 = 6 is below 12, so starts 7 to 10 are
                            // tried first.
                            if (gated >= 0 && (at < 0 || gated - window < at))
                            {
                                hitLength = -1;
                                // The starts tried are the window ending at the extra, never
                                // earlier than the current start.
                                int scan = Math.Max(start, gated - window + 1);
                                while (scan <= gated)
                                {
                                    scan = enc.AlignStart(input, scan, units);
                                    if (scan > gated)
                                    {
                                        break;
                                    }

                                    // AlternativeEnd returns -1 when no alternative matches at
                                    // that start.
                                    int end = AlternativeEnd<TUnit, TEncoding>(p, input, scan);
                                    if (end >= 0)
                                    {
                                        from = scan;
                                        to = end;
                                        return true;
                                    }

                                    scan = NextPosition<TUnit, TEncoding>(input, scan, units);
                                }

                                // When no start in the window matches, the search resumes just
                                // past the extra. The earlier needle hit is not lost, because it
                                // lies ahead and will be found again.
                                start = enc.NextStart(input, gated);
                                continue;
                            }
                        }

                        if (at < 0)
                        {
                            return false;
                        }

                        // The needle hit itself becomes the start, once it has been aligned.
                        start = enc.AlignStart(input, at, units);
                        if (start >= len)
                        {
                            return false;
                        }

                        // A width that differs from what the needle measured at the
                        // hit is not an offset into anything at this start.
                        if (start != at)
                        {
                            hitLength = -1;
                        }
                    }

                    // A needle length is used only for LiteralAlternation, and only when the hit
                    // is the start itself. Every other start is checked by SequenceAt or
                    // AlternativeEnd.
                    int matchEnd = hitLength >= 0 && p.Shape == SimpleShape.LiteralAlternation
                        ? start + hitLength
                        : p.Shape == SimpleShape.Sequence
                            ? SequenceAt<TUnit, TEncoding>(p, input, start, units)
                            : AlternativeEnd<TUnit, TEncoding>(p, input, start);
                    if (matchEnd >= 0)
                    {
                        from = start;
                        to = matchEnd;
                        return true;
                    }

                    if (sticky)
                    {
                        return false;
                    }

                    // When nothing matches here, the search moves on by one whole character and
                    // the needle search runs again from there.
                    start = NextPosition<TUnit, TEncoding>(input, start, units);
                }

                return false;
            }

            case SimpleShape.CaseLiteral:
            {
                // The needle stands for every spelling the literal itself may
                // take; spellings with an expansion are found by their own
                // search and tried from the starts that could reach them.
                int need = enc.CaseLength(p);
                // The window is how far before an extra a match that reaches it may begin.
                int window = enc.CaseWindow(p);
                bool extras = enc.HasCaseExtras(p);
                bool units = p.Units;
                int pos = start;
                int at;

                while (true)
                {
                    // Each round looks for the next case-insensitive prefix from pos and, when
                    // there are extras, for the next extra near it.
                    at = enc.IndexOfCasePrefix(input, pos, p);
                    int gated = -1;
                    if (extras)
                    {
                        // The limit is the end of the input when there is no hit, and otherwise
                        // one window past the hit.
                        int limit = at < 0 ? len : Math.Min(len, at + window);
                        if (!ExtrasClear(st, pos, limit))
                        {
                            int pfrom = ExtrasFrom(st, pos);
                            int pto = ExtrasTo(st, pos, limit, len);
                            gated = ExtrasSeen(st, pos, pto,
                                enc.IndexOfCaseExtra(input, pfrom, pto, p), limit);
                        }
                    }

                    // With neither a hit nor an extra ahead, no match remains.
                    if (at < 0 && gated < 0)
                    {
                        return false;
                    }

                    // The hit is taken when there is no extra, or when the extra's window opens at
                    // or after the hit. For example, with a window of 3, a hit at 5 and an extra
                    // at 9, 9 - 3 = 6 is at least 5, so the hit wins.
                    if (gated < 0 || (at >= 0 && gated - window >= at))
                    {
                        break;
                    }

                    // Each start in the window ending at the extra is checked by SequenceAt, in
                    // order.
                    int scan = Math.Max(pos, gated - window + 1);
                    while (scan <= gated)
                    {
                        scan = enc.AlignStart(input, scan, units);
                        if (scan > gated)
                        {
                            break;
                        }

                        int end = SequenceAt<TUnit, TEncoding>(p, input, scan, units);
                        // Under sticky, a match counts only at start, and the first start that
                        // fails ends the search.
                        if (end >= 0 && (!sticky || scan == start))
                        {
                            from = scan;
                            to = end;
                            return true;
                        }

                        if (sticky)
                        {
                            return false;
                        }

                        scan = NextPosition<TUnit, TEncoding>(input, scan, units);
                    }

                    // When none of the window's starts matched, the next round searches from just
                    // past the extra.
                    pos = enc.NextStart(input, gated);
                }

                // The hit chosen after the loop must lie exactly at start when sticky.
                if (sticky && at != start)
                {
                    return false;
                }

                from = at;
                // The end is the hit plus the CaseLength the encoding reports for the program.
                to = at + need;
                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Each instruction before the last is treated as one character test, by its set when it has
    /// one and by R otherwise. The result is the end position, or -1 at the first mismatch.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int SequenceAt<TUnit, TEncoding>(
        Program p, ReadOnlySpan<TUnit> input, int pos, bool units)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        var enc = default(TEncoding);
        Inst[] code = p.Insts;
        int len = input.Length;
        for (int i = 0; i < code.Length - 1; i++)
        {
            // Running out of input before the last test is a failure, not a shorter match.
            if (pos >= len)
            {
                return -1;
            }

            int c = enc.Unit(input, pos);
            int width = 1;
            if (c >= 0x80)
            {
                c = units ? enc.UnitAt(input, pos, out width) : enc.Decode(input, pos, out width);
            }

            ref Inst inst = ref code[i];
            if (inst.Set != null ? !inst.Set.Contains(c) : c != inst.R)
            {
                return -1;
            }

            pos += width;
        }

        return pos;
    }

    /// <summary>
    /// Matches one of a number of forms at the position, each form a list of
    /// the characters allowed at each of its places.
    /// </summary>
    public static int FormsAt<TUnit, TEncoding>(
        int[][][] alternatives, ReadOnlySpan<TUnit> input, int pos, bool units)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Forms are tried in order and the length in units of the first one that fits is returned,
        // so an earlier form wins even over a longer later one. With the forms [a][b] and [a] over
        // "ab", the result is 2.
        var enc = default(TEncoding);
        int len = input.Length;
        if (pos >= len)
        {
            return -1;
        }

        int c = enc.Unit(input, pos);
        int width = 1;
        if (c >= 0x80)
        {
            c = units ? enc.UnitAt(input, pos, out width) : enc.Decode(input, pos, out width);
        }

        for (int form = 0; form < alternatives.Length; form++)
        {
            int[][] places = alternatives[form];
            // The character at pos is decoded once and shared by every form's first place.
            if (!Holds(places[0], c))
            {
                continue;
            }

            int q = pos + width;
            bool ok = true;
            for (int f = 1; f < places.Length; f++)
            {
                // A form longer than the input that is left fails, and the next form is tried.
                if (q >= len)
                {
                    ok = false;
                    break;
                }

                int b = enc.Unit(input, q);
                int bw = 1;
                if (b >= 0x80)
                {
                    b = units ? enc.UnitAt(input, q, out bw) : enc.Decode(input, q, out bw);
                }

                if (!Holds(places[f], b))
                {
                    ok = false;
                    break;
                }

                q += bw;
            }

            if (ok)
            {
                return q - pos;
            }
        }

        return -1;
    }

    // Where the alternative has ended when it begins at a given start.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int AlternativeEnd<TUnit, TEncoding>(
        Program p, ReadOnlySpan<TUnit> input, int pos)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // AlternativeAt reports how far the alternation reaches from pos, and a negative value
        // when it does not match. That width is turned into an end position.
        var enc = default(TEncoding);
        int at = enc.AlternativeAt(input, pos, p.Alternation!, p.Units);
        return at < 0 ? -1 : pos + at;
    }

    // Moves to the next position to consider when this one cannot hold a match:
    // by one whole element in the units the pattern speaks, and one unit for
    // ASCII.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int NextPosition<TUnit, TEncoding>(
        ReadOnlySpan<TUnit> input, int pos, bool units)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // ASCII is stepped over without decoding. Any other unit is measured by UnitAt or by
        // Decode, matching how the pattern reads its characters.
        var enc = default(TEncoding);
        if (enc.Unit(input, pos) < 0x80)
        {
            return pos + 1;
        }

        if (units)
        {
            enc.UnitAt(input, pos, out int width);
            return pos + width;
        }

        enc.Decode(input, pos, out int w);
        return pos + w;
    }

    // Resets the state for a fresh match of the program.
    private static void Prepare(MatchState st, Program p, int length, TimeSpan limit)
    {
        // The arrays only grow, so a state reused by a smaller program keeps its larger arrays.
        // Tmp is reallocated together with Caps, sized to the group count.
        if (st.Caps.Length < 2 * p.Groups)
        {
            st.Caps = new int[2 * p.Groups];
            st.Tmp = new int[p.Groups];
        }

        if (p.Groups != 0)
        {
            // A -1 start means the group took no part. The backreference code treats such a group
            // as matching the empty string.
            for (int i = 0; i < 2 * p.Groups; i++)
            {
                st.Caps[i] = -1;
            }

            // Tmp holds the saved position where each group's capture began, and is zeroed here.
            Array.Clear(st.Tmp, 0, p.Groups);
        }

        if (p.Loops != 0)
        {
            if (st.Counts.Length < 2 * p.Loops)
            {
                st.Counts = new int[2 * p.Loops];
            }

            // Each loop g uses two counters: its copy count at 2g and the position of its last
            // copy at 2g + 1.
            Array.Clear(st.Counts, 0, 2 * p.Loops);
        }

        // A limit of zero or less means no deadline at all.
        st.Timed = limit > TimeSpan.Zero;
        // TimeSpan ticks are 100 ns each, 10^7 per second, and these are scaled to Stopwatch
        // ticks. With a frequency of 10^9, a 1 ms limit of 10,000 ticks becomes 1,000,000
        // Stopwatch ticks.
        st.LimitTicks = st.Timed
            ? (long)(limit.Ticks * (Stopwatch.Frequency / 1e7))
            : 0;
        st.Deadline = 0;
        // The first check of the budget comes after CheckEvery instructions.
        st.Steps = CheckEvery;
        st.Stop = MatchStop.None;
        st.MemoOn = false;
        // A program with no memo points never uses the failure cache.
        st.MemoOff = p.Points.Length == 0;
        st.Checks = 0;
        // Width is the number of positions from 0 to length inclusive. MemoIndex multiplies by it
        // to give each memo point its own row of positions.
        st.Width = length + 1;
        st.Points = p.Points.Length;
        // Recording the program lets ResumeEmitted skip a full reset for the next draw over the
        // same program.
        st.PreparedFor = p;
        // MemoFromTheStart is a static switch on MatchState that turns the failure cache on before
        // the first instruction runs.
        if (!st.MemoOff && MatchState.MemoFromTheStart)
        {
            st.Remember();
        }
    }

    /// <summary>
    /// Continues a scan through the generated runner from where the last draw
    /// stopped, keeping the prepared state when it was prepared for the same
    /// program and input length and restarting only the counters.
    /// </summary>
    /// <returns>Whether the scan emitted a match.</returns>
    public static bool ResumeEmitted<TUnit, TEncoding>(
        MatchState st, ref ScanCursor cursor, ref CandidateScan scan,
        Program p, ReadOnlySpan<TUnit> input, int start, TimeSpan limit,
        out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        int len = input.Length;
        bool resume = p.UsesCursor;
        if (resume)
        {
            st.LoadCursor(in cursor);
        }

        // When the state was last prepared for this very program and the input has the same
        // length, the arrays and failure cache are kept and only the counters are reset. Otherwise
        // Prepare resets everything.
        if (!ReferenceEquals(st.PreparedFor, p) || st.Width != len + 1)
        {
            Prepare(st, p, len, limit);
        }
        else
        {
            // The budget, the stop reason, the deadline and the check count restart for each draw.
            // The failure cache is turned off again.
            st.Steps = CheckEvery;
            st.Stop = MatchStop.None;
            st.Deadline = 0;
            st.Checks = 0;
            st.MemoOn = false;
        }

        // A scan that lies behind start is moved up to it, and Last is set to -1 so that no
        // previous candidate is resumed from.
        if (scan.Next < start)
        {
            scan.Next = start;
            scan.Last = -1;
        }

        from = -1;
        to = -1;
        bool matched = false;
        // When less than p.Need remains after start, no match fits, so the runner is not called
        // and from and to stay at -1.
        if (len - start >= p.Need)
        {
            GeneratedRunner runner = p.Runner!;
            // The typeof test is on the generic argument, so the span is reinterpreted, without
            // copying, as bytes or as chars for the runner's matching overload.
            matched = typeof(TUnit) == typeof(byte)
                ? runner.Scan(p, st, MemoryMarshal.Cast<TUnit, byte>(input), ref scan, out from, out to)
                : runner.Scan(p, st, MemoryMarshal.Cast<TUnit, char>(input), ref scan, out from, out to);
        }

        if (resume)
        {
            st.SaveCursor(ref cursor);
        }

        // A match found by a draw that was stopped is reported as no match.
        return matched && st.Stop == MatchStop.None;
    }

    // Each end of the required literal has the reversed automaton report the
    // starts that could reach it, and those starts are tried in order, unless
    // the next occurrence of the literal lies close enough to be taken first.
    private static int SearchReverse<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int start, int lo, int hi,
        AlternationSearch? alternation, out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The required literal, or the alternation over it.
        int IndexOf(ReadOnlySpan<TUnit> text, int position)
        {
            // The local function searches for the single required literal or for the alternation
            // over it, from a position in the text it is given.
            var encoding = default(TEncoding);
            return alternation == null
                ? encoding.IndexOfRequired(text, position, p)
                : encoding.IndexOfAlternation(text, position, alternation);
        }

        // The result is 1 for a match with from and to set, 0 for no match or a stop, and -1 when
        // the reverse automaton is missing or gives up, so the caller must handle this start some
        // other way.
        from = -1;
        to = -1;
        SearchAutomata engines = p.Automata();
        ReverseAutomaton? reverse = engines.Reverse;
        if (reverse == null)
        {
            return -1;
        }

        var enc = default(TEncoding);
        RestCheck? rest = engines.Rest;
        int len = input.Length;
        int w = 0;
        if (alternation == null)
        {
            // w bounds how many units one occurrence of the literal spans. For an alternation it
            // is a bound of three bytes or two chars per char of the longest literal, so "ab" in
            // bytes gives 6.
            w = typeof(TUnit) == typeof(byte) ? p.RequiredUtf8.Length : p.RequiredUtf16.Length;
        }
        else
        {
            foreach (string literal in alternation.Literals)
            {
                w = Math.Max(w, (typeof(TUnit) == typeof(byte) ? 3 : 2) * literal.Length);
            }
        }

        // masks is a 64-bit window of pending starts, where bit k stands for the start at memoBase
        // + k.
        ulong masks = 0;
        int memoBase = start;
        // Starts at or below lastFull have already been run, so a later end that reports them
        // again does not queue them again.
        int lastFull = start - 1;
        int found = IndexOf(input, start);
        if (found < 0)
        {
            return 0;
        }

        while (true)
        {
            // No start more than hi before this end can reach it, so the window slides up. C#
            // masks a ulong shift count to its low six bits, so a drop of 64 or more must clear
            // the mask outright rather than shift.
            int minStart = Math.Max(found - hi, start);
            if (minStart > memoBase)
            {
                int drop = minStart - memoBase;
                masks = drop >= 64 ? 0 : masks >> drop;
                memoBase = minStart;
            }

            ulong starts = 0;
            // RestCheck may show that nothing can match around this end. The automaton is then
            // skipped and starts stays 0.
            if (rest == null || !rest.RulesOut<TUnit, TEncoding>(input, found))
            {
                // When the reverse automaton gives up, -1 hands the search back to the caller.
                if (!reverse.Starts<TUnit, TEncoding>(input, found, hi, start, out starts))
                {
                    return -1;
                }
            }

            // Distances below lo cannot hold a match and are cleared. With lo = 2, bits 0 and 1
            // are dropped.
            starts &= ~((1UL << lo) - 1);
            while (starts != 0)
            {
                // Bit dl stands for a start dl units before the end. With found at 20 and dl at 3,
                // the start is 17, which sets bit 17 - memoBase.
                int dl = Adfa.TrailingZeros(starts);
                starts &= starts - 1;
                int pos = found - dl;
                if (pos >= memoBase && pos > lastFull)
                {
                    masks |= 1UL << (pos - memoBase);
                }
            }

            // nextEnd is where the search for the next occurrence of the literal begins.
            int nextEnd = enc.NextStart(input, found);
            bool advanced = false;
            // Pending starts are tried lowest first, so the leftmost match is the one found.
            while (masks != 0)
            {
                int dl = Adfa.TrailingZeros(masks);
                int pos = memoBase + dl;
                // When the next occurrence could lie within reach of this start, it is looked for
                // first, in a search cut off at pos + hi + w. For example, pos 10, hi 5 and w 3
                // stop the probe at 18.
                if (nextEnd <= pos + hi)
                {
                    // A next occurrence within reach of this start is taken
                    // first, so its starts join the ones still pending.
                    int probe = Math.Min(len, pos + hi + w);
                    int nextFound = IndexOf(input.Slice(0, probe), nextEnd);
                    if (nextFound >= 0 && nextFound <= pos + hi)
                    {
                        // The mask is kept when advancing, so starts still pending merge with
                        // those the new end reports. The lowest start is then still tried first.
                        found = nextFound;
                        advanced = true;
                        break;
                    }
                }

                masks &= masks - 1;
                // A start is counted as tried before it runs, so it is never queued again.
                lastFull = pos;

                // Pending starts rise, so once one has too little input left, every later one does
                // too.
                if (len - pos < p.Need)
                {
                    return 0;
                }

                from = pos;
                // from is set before the attempt so that it names the start when Run succeeds.
                if (Run<TUnit, TEncoding>(p, st, input, pos, out to))
                {
                    return 1;
                }

                // A clock or stack stop inside Run ends the whole search.
                if (st.Stop != MatchStop.None)
                {
                    return 0;
                }
            }

            // When no nearer end was taken, the search moves on to the next occurrence of the
            // literal at or after nextEnd, and stops when there is none.
            if (!advanced)
            {
                found = IndexOf(input, nextEnd);
                if (found < 0)
                {
                    break;
                }
            }
        }

        return 0;
    }

    private static bool ForwardScan<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int pos,
        AnchoredAutomaton forward, Skip? skip,
        out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Each round skips ahead, jumps to a first-set candidate, and lets the forward automaton
        // rule out whole stretches. It then confirms the starts the automaton left, one Run at a
        // time.
        var enc = default(TEncoding);
        int len = input.Length;
        CharSet? first = p.First;
        bool units = p.Units;
        from = -1;
        to = -1;
        int e = pos;
        while (true)
        {
            if (skip != null)
            {
                // The Skip, when there is one, moves e past positions it can rule out before the
                // candidate search.
                e = skip.Ahead<TUnit, TEncoding>(input, e);
            }

            if (first != null)
            {
                int at = enc.IndexOfCandidate(input, e, first, p.FirstIsSmall);
                if (at < 0)
                {
                    return false;
                }

                e = enc.AlignStart(input, at, units);
            }

            // From here on, every start is later than this one, so too little input left ends the
            // scan.
            if (len - e < p.Need)
            {
                return false;
            }

            if (e == len)
            {
                from = e;
                // A start at the end of the input can match only a pattern with no first set,
                // which may match the empty string.
                return first == null && Run<TUnit, TEncoding>(p, st, input, e, out to);
            }

            // A word character just before e means a leading word boundary cannot hold, so the
            // scan jumps past the run of first-set members, or past one character when there is no
            // run.
            if (p.LeadingWordBoundary && Adfa.WordBefore<TUnit, TEncoding>(input, e))
            {
                int run = EndOfRun<TUnit, TEncoding>(first!, input, e, units);
                e = run > e ? run : NextPosition<TUnit, TEncoding>(input, e, units);
                continue;
            }

            // The scan reports a result code and the position the automaton died at. The code 3
            // means it gave up, 1 means no start before died can match, and any other code leaves
            // starts up to died to confirm.
            int result = forward.Scan<TUnit, TEncoding>(input, e, out int died);

            // The automaton gave up on the input.
            if (result == 3)
            {
                return false;
            }

            // No start before the point the automaton died at can match.
            if (result == 1)
            {
                // The rounds start again at died, with the skip and candidate search applied once
                // more.
                e = died;
                continue;
            }

            // The survivors are confirmed one start at a time up to the point
            // the automaton died at.
            while (e <= died && e <= len)
            {
                // Each start is aligned before it is read. A start pushed past died by the
                // alignment ends this batch and returns to the outer loop.
                if (e < len)
                {
                    e = enc.AlignStart(input, e, units);
                    if (e > died)
                    {
                        break;
                    }
                }

                from = e;
                if (len - e < p.Need)
                {
                    return false;
                }

                if (e == len)
                {
                    // The same end-of-input rule applies here as in the outer loop.
                    return first == null && Run<TUnit, TEncoding>(p, st, input, e, out to);
                }

                int c = enc.Unit(input, e);
                int w = 1;
                if (c >= 0x80)
                {
                    c = units ? enc.UnitAt(input, e, out w) : enc.Decode(input, e, out w);
                }

                // The first set filters out starts before a full Run is paid for.
                if (first == null || first.Contains(c))
                {
                    if (Run<TUnit, TEncoding>(p, st, input, e, out to))
                    {
                        return true;
                    }
                }

                if (st.Stop != MatchStop.None)
                {
                    return false;
                }

                // The next start is one whole character on.
                e += w;
            }
        }
    }

    /// <summary>
    /// Continues a scan forward, taking each draw from wherever the last one
    /// stopped and handing the position back afterwards.  The scan's bounds
    /// are raised to what the start allows.
    /// </summary>
    /// <returns>Whether the pattern matched.</returns>
    public static bool ResumeWith<TUnit, TEncoding>(
        MatchState st, ref ScanCursor cursor, ref CandidateScan scan,
        Program p, ReadOnlySpan<TUnit> input, int start, TimeSpan limit, Span<int> captures,
        out MatchStop stop)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Unlike ResumeEmitted, every draw here runs a full Prepare, which clears the captures and
        // counters left by the previous draw.
        var enc = default(TEncoding);
        int len = input.Length;
        bool resume = p.UsesCursor;
        if (resume)
        {
            st.LoadCursor(in cursor);
        }

        Prepare(st, p, len, limit);

        // The scan's bounds are raised per kind so that no candidate before start is returned.
        switch (scan.Kind)
        {
            case CandidateScan.Alternation:
                // An alternation hit lies at least RequiredAlternationLo after any start, so with
                // start 10 and a Lo of 3, the search begins at 13.
                if (scan.Next < start + p.RequiredAlternationLo)
                {
                    scan.Next = start + p.RequiredAlternationLo;
                }

                break;
            case CandidateScan.Fixed:
                // A non-negative RequiredOffset is the fixed distance from a start to the required
                // literal. Otherwise RequiredCount serves as the least distance. Floor keeps
                // WalkBack from going before start.
                int offset = enc.RequiredOffset(p);
                int floor = start + (offset >= 0 ? offset : p.RequiredCount);
                if (scan.Next < floor)
                {
                    scan.Next = floor;
                }

                if (scan.Floor < start)
                {
                    scan.Floor = start;
                }

                break;
            case CandidateScan.Emitted:
                if (scan.Next < start)
                {
                    scan.Next = start;
                }

                break;
            default:
                // For the other kinds, Floor becomes len, the ceiling the first-set scan runs up
                // to, and Last is cleared so the draw does not resume after an old candidate.
                if (scan.Next < start)
                {
                    scan.Next = start;
                }

                scan.Floor = len;
                scan.Last = -1;
                break;
        }

        int from = -1;
        int to = -1;
        // The Need check comes first, so the runner is never called when the rest of the input is
        // too short.
        bool matched = len - start >= p.Need && ScanWith<TUnit, TEncoding>(
            p, st, input, ref scan, out from, out to);
        if (resume)
        {
            st.SaveCursor(ref cursor);
        }

        stop = st.Stop;
        // Captures are written only on a clean match. The layout is the same as in MatchWith.
        if (!matched || stop != MatchStop.None)
        {
            return false;
        }

        captures[0] = from;
        captures[1] = to;
        int[] caps = st.Caps;
        for (int i = 0; i < 2 * p.Groups; i++)
        {
            captures[2 + i] = caps[i];
        }

        return true;
    }

    /// <summary>An alternative the needle cannot place begins no earlier than the returned position.</summary>
    public static int ExtraStart<TUnit, TEncoding>(
        MatchState st, ReadOnlySpan<TUnit> input, int next, int i,
        AlternationSearch alternation)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The candidate i is returned unchanged unless an extra lies ahead whose window opens
        // before i. The result is then the first start of that window, never below next.
        var enc = default(TEncoding);
        if (!enc.HasAlternativeExtras(alternation))
        {
            return i;
        }

        int len = input.Length;
        int window = enc.AlternativeWindow(alternation);
        // An i below 0 means the needle found nothing, so extras are looked for to the end of the
        // input.
        int limit = i < 0 ? len : Math.Min(len, i + window);
        int gated = -1;
        if (!ExtrasClear(st, next, limit))
        {
            int from = ExtrasFrom(st, next);
            int to = ExtrasTo(st, next, limit, len);
            gated = ExtrasSeen(st, next, to,
                enc.IndexOfAlternativeExtra(input, from, to, alternation), limit);
        }

        // For example, with i at 50, a window of 8 and an extra at 45, 45 - 8 = 37 is below 50, so
        // the result is max(next, 38).
        return gated >= 0 && (i < 0 || gated - window < i) ? Math.Max(next, gated - window + 1) : i;
    }

    /// <summary>A literal standing for an expansion begins no earlier than the returned position.</summary>
    public static int ExtraStartCase<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int next, int i)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // This mirrors ExtraStart for a case literal's spellings with an expansion, with
        // CaseWindow and IndexOfCaseExtra standing in for the alternation's window and search.
        var enc = default(TEncoding);
        if (!enc.HasCaseExtras(p))
        {
            return i;
        }

        int len = input.Length;
        int window = enc.CaseWindow(p);
        int limit = i < 0 ? len : Math.Min(len, i + window);
        int gated = -1;
        if (!ExtrasClear(st, next, limit))
        {
            int from = ExtrasFrom(st, next);
            int to = ExtrasTo(st, next, limit, len);
            gated = ExtrasSeen(st, next, to, enc.IndexOfCaseExtra(input, from, to, p), limit);
        }

        return gated >= 0 && (i < 0 || gated - window < i) ? Math.Max(next, gated - window + 1) : i;
    }

    // Hands the scan to the generated runner in the unit type it was built for.
    private static bool ScanWith<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, ref CandidateScan scan,
        out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The runner is chosen by the unit type, and a match counts only when the state has not
        // stopped.
        GeneratedRunner runner = p.Runner!;
        return (typeof(TUnit) == typeof(byte)
                   ? runner.Scan(p, st, MemoryMarshal.Cast<TUnit, byte>(input), ref scan, out from, out to)
                   : runner.Scan(p, st, MemoryMarshal.Cast<TUnit, char>(input), ref scan, out from, out to))
               && st.Stop == MatchStop.None;
    }

    /// <summary>The next position a candidate could lie at.</summary>
    /// <returns>
    /// <see langword="true"/> at a candidate, <see langword="false"/> when no
    /// candidate lies ahead or the clock ran out.
    /// </returns>
    public static bool NextStart<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, ref CandidateScan scan, out int start)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Each kind of scan keeps its own progress in scan, so repeated calls return the
        // candidates in rising order without repeating one.
        var enc = default(TEncoding);
        int len = input.Length;
        bool units = p.Units;
        start = -1;
        // A stopped state gives no more candidates.
        if (st.Stop != MatchStop.None)
        {
            return false;
        }

        switch (scan.Kind)
        {
            case CandidateScan.Alternation:
            {
                // An alternative the needle cannot place is tested from every
                // start up to the window, so a gated start ahead of the hit is
                // taken instead.
                AlternationSearch alternation = p.RequiredAlternation!;
                bool extras = enc.HasAlternativeExtras(alternation);
                int window = extras ? enc.AlternativeWindow(alternation) : 0;
                int at;
                for (; ; )
                {
                    int candidate = scan.Next;
                    // Each pass searches from scan.Next, where the previous candidate left off.
                    at = enc.IndexOfAlternation(input, candidate, alternation);
                    if (extras)
                    {
                        int limit = at < 0 ? len : Math.Min(len, at + window);
                        int gated = -1;
                        if (!ExtrasClear(st, candidate, limit))
                        {
                            int from = ExtrasFrom(st, candidate);
                            int to = ExtrasTo(st, candidate, limit, len);
                            gated = ExtrasSeen(st, candidate, to,
                                enc.IndexOfAlternativeExtra(input, from, to, alternation), limit);
                        }

                        if (gated >= 0 && (at < 0 || gated - window < at))
                        {
                            // The gated start replaces the hit, never below the candidate
                            // position.
                            at = Math.Max(candidate, gated - window + 1);
                        }
                    }

                    if (at < 0)
                    {
                        return false;
                    }

                    // Next moves past the hit before the Need test, so a start with too little
                    // room is not found again on the next pass.
                    scan.Next = enc.NextStart(input, at);
                    // A match must fit before what remains of the input, so a
                    // start with too little behind it is passed straight away.
                    if (len - at >= p.Need)
                    {
                        break;
                    }
                }

                start = at;
                return true;
            }

            case CandidateScan.Fixed:
            {
                // The literal is found first and the start is worked back from it.
                int offset = enc.RequiredOffset(p);
                int need = p.RequiredCount;
                for (; ; )
                {
                    int at = enc.IndexOfRequired(input, scan.Next, p);
                    if (at < 0)
                    {
                        return false;
                    }

                    scan.Next = enc.NextStart(input, at);
                    // With a fixed offset, the start lies offset units before the literal.
                    // Otherwise WalkBack steps back need characters without going below Floor, and
                    // a negative result means this hit has no start, so the next hit is tried.
                    int begin = offset >= 0 ? at - offset : enc.WalkBack(input, at, need, scan.Floor, units);
                    if (begin < 0)
                    {
                        continue;
                    }

                    // A start with too little input left ends the scan instead of moving on to the
                    // next hit.
                    if (len - begin < p.Need)
                    {
                        return false;
                    }

                    // Floor moves past the start just returned, so a later WalkBack cannot return
                    // it again.
                    scan.Floor = enc.NextStart(input, begin);
                    start = begin;
                    return true;
                }
            }

            default:
            {
                // In the first-set scan the ceiling is Floor, which ResumeWith sets to len.
                CharSet? first = p.First;
                int ceiling = scan.Floor;
                int e = scan.Next;
                // The scan resumes one character after the last candidate. With SkipRun, when that
                // character was in the loop set, the rest of its run is skipped as well.
                if (scan.Last >= 0)
                {
                    int width = scan.LastWidth;
                    if (p.SkipRun && p.LoopSet!.Contains(scan.LastChar))
                    {
                        int run = EndOfRun<TUnit, TEncoding>(p.LoopSet!, input, scan.Last + width, units);
                        e = run > scan.Last + width ? run : scan.Last + width;
                    }
                    else
                    {
                        e = scan.Last + width;
                    }
                }

                while (e <= ceiling)
                {
                    if (len - e < p.Need)
                    {
                        return false;
                    }

                    if (e == len)
                    {
                        // A pattern with no first set may still match at the
                        // end of the input.
                        if (first == null)
                        {
                            // Last at len with width 1 makes the next draw begin at len + 1, which
                            // lies above any ceiling no larger than len, so the end is returned
                            // only once.
                            scan.Last = e;
                            scan.LastWidth = 1;
                            scan.LastChar = -1;
                            start = e;
                            return true;
                        }

                        return false;
                    }

                    int c;
                    int width;
                    if (first != null)
                    {
                        int at = enc.IndexOfCandidate(input, e, first, p.FirstIsSmall);
                        // A candidate past the ceiling is treated as none.
                        if (at < 0 || at > ceiling)
                        {
                            return false;
                        }

                        e = enc.AlignStart(input, at, units);
                        if (len - e < p.Need || e > ceiling)
                        {
                            return false;
                        }

                        // A candidate at len cannot satisfy a first set.
                        if (e == len)
                        {
                            return false;
                        }

                        // A leading word boundary cannot hold after an ASCII
                        // word character, so the run of candidates is passed.
                        if (p.LeadingWordBoundary && e > 0 && enc.Unit(input, e - 1) < 0x80
                            && Utf8Encoding.IsWordUnit(enc.Unit(input, e - 1)))
                        {
                            // The run of first-set members is skipped, and the loop then looks for
                            // the next candidate from its end.
                            e = EndOfRun<TUnit, TEncoding>(first, input, e, units);
                            continue;
                        }
                    }

                    // The character is decoded here, which a pattern with no first set needs too.
                    c = enc.Unit(input, e);
                    width = 1;
                    if (c >= 0x80)
                    {
                        c = units ? enc.UnitAt(input, e, out width) : enc.Decode(input, e, out width);
                    }

                    if (first == null || first.Contains(c))
                    {
                        // Last, LastChar and LastWidth let the next draw resume after this
                        // candidate and decide whether to skip a loop run.
                        scan.Last = e;
                        scan.LastChar = c;
                        scan.LastWidth = width;
                        start = e;
                        return true;
                    }

                    e += width;
                }

                return false;
            }
        }
    }

    // Tries each start from the position up to the bound.
    private static bool ScanStarts<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int pos, int until,
        out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Starts are tried from pos up to until inclusive. from is kept at the start tried, so on
        // a match it names the start and to names the end.
        var enc = default(TEncoding);
        int len = input.Length;
        CharSet? first = p.First;
        bool units = p.Units;
        from = -1;
        to = -1;
        while (pos <= until)
        {
            // Later starts have even less input left, so too little room here ends the whole scan.
            if (len - pos < p.Need)
            {
                return false;
            }

            from = pos;
            if (pos == len)
            {
                // Only a pattern with no first set can begin at the end of the input.
                return first == null && Run<TUnit, TEncoding>(p, st, input, pos, out to);
            }

            if (first != null)
            {
                // A candidate beyond until is outside this scan's range and ends it.
                int at = enc.IndexOfCandidate(input, pos, first, p.FirstIsSmall);
                if (at < 0 || at > until)
                {
                    return false;
                }

                pos = enc.AlignStart(input, at, units);
                from = pos;
                if (len - pos < p.Need || pos > until)
                {
                    return false;
                }

                if (pos == len)
                {
                    return false;
                }

                // A leading word boundary cannot hold after an ASCII word
                // character, so no match can begin at the start.
                if (p.LeadingWordBoundary && pos > 0 && enc.Unit(input, pos - 1) < 0x80
                    && Utf8Encoding.IsWordUnit(enc.Unit(input, pos - 1)))
                {
                    // The search resumes at the end of the run, because every start inside it also
                    // follows a word character.
                    pos = EndOfRun<TUnit, TEncoding>(first, input, pos, units);
                    continue;
                }
            }

            int c = enc.Unit(input, pos);
            int width = 1;
            if (c >= 0x80)
            {
                c = units ? enc.UnitAt(input, pos, out width) : enc.Decode(input, pos, out width);
            }

            // Run is paid for only where the first set admits the character.
            if (first == null || first.Contains(c))
            {
                if (Run<TUnit, TEncoding>(p, st, input, pos, out to))
                {
                    return true;
                }
            }

            // Run may have stopped on the clock or the stack limit, which ends the scan.
            if (st.Stop != MatchStop.None)
            {
                return false;
            }

            // A repeat at a character the pattern meets cannot give a place in
            // the middle of its run, so the scan waits until the run has ended.
            if (p.SkipRun && p.LoopSet!.Contains(c))
            {
                // For example, with a loop set [a] over "aaab", a failure at 0 jumps to 3 rather
                // than trying 1 and 2.
                int end = EndOfRun<TUnit, TEncoding>(p.LoopSet!, input, pos + width, units);
                pos = end > pos + width ? end : pos + width;
            }
            else
            {
                pos += width;
            }
        }

        return false;
    }

    // A set that holds all non-ASCII is searched for its non-members instead,
    // and the first character outside the set ends the run.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int EndOfRun<TUnit, TEncoding>(
        CharSet set, ReadOnlySpan<TUnit> input, int at, bool units)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Members are searched for in the encoding's units. When the set holds all non-ASCII, its
        // members cannot be listed, so the search looks for its non-members instead.
        var enc = default(TEncoding);
        int len = input.Length;
        bool inverted = set.HoldsAllNonAscii(units);
        while (at < len)
        {
            int off = inverted
                ? input.Slice(at).IndexOfAny(enc.NonMembers(set))
                : input.Slice(at).IndexOfAnyExcept(enc.Members(set));
            // When no unit outside the search set is found, the run reaches the end of the input.
            if (off < 0)
            {
                return len;
            }

            at += off;
            if (enc.Unit(input, at) < 0x80)
            {
                // The search set holds every ASCII unit the pattern names.
                return at;
            }

            // A non-ASCII stop is decoded and checked against the full set. A member is stepped
            // over and the search goes on after it. For example, é inside a set that holds it is
            // passed as one character.
            int c = units ? enc.UnitAt(input, at, out int width) : enc.Decode(input, at, out width);
            if (!set.Contains(c))
            {
                return at;
            }

            at += width;
        }

        return at;
    }

    // Where a run of ASCII members of the set ends, looking no further than
    // max units ahead.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int AsciiRun<TUnit, TEncoding>(
        CharSet set, ReadOnlySpan<TUnit> input, int at, int max, bool units)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The result is at plus the length of the run of ASCII members, which is less than max
        // whenever the run stops early. A position at or past the end returns itself.
        var enc = default(TEncoding);
        int len = input.Length;
        if (at >= len)
        {
            return at;
        }

        // The view is cut to max units or to the input's end. For example, at 5 with max 20 and
        // len 12, it is 7 units long.
        ReadOnlySpan<TUnit> ascii = input.Slice(at, Math.Min(max, len - at));
        int end = set.HoldsAllNonAscii(units) ? ascii.IndexOfAny(enc.NonMembers(set)) : ascii.IndexOfAnyExcept(enc.Members(set));
        if (end < 0)
        {
            end = ascii.Length;
        }

        // The run stops at the first non-ASCII unit, which the caller reads
        // one character at a time.
        int first = typeof(TUnit) == typeof(byte)
            ? MemoryMarshal.Cast<TUnit, byte>(ascii.Slice(0, end)).IndexOfAnyInRange((byte)0x80, (byte)0xFF)
            : MemoryMarshal.Cast<TUnit, char>(ascii.Slice(0, end)).IndexOfAnyInRange('\u0080', '\uFFFF');
        // The run ends at whichever comes first: a unit outside the set or a non-ASCII unit.
        return at + (first < 0 ? end : first);
    }

    /// <returns>The last position in the span that the character set matches at.</returns>
    public static int LastAllowedIn<TUnit, TEncoding>(
        ReadOnlySpan<TUnit> input, int from, int to, CharSet set)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The last member in the span from..to is found with LastIndexOfAny over the set's
        // members, and -1 means none. For example, with from 4 and a hit at index 3 of the slice,
        // the result is 7.
        var enc = default(TEncoding);
        int at = input.Slice(from, to - from).LastIndexOfAny(enc.Members(set));
        return at < 0 ? -1 : from + at;
    }

    /// <returns>
    /// <see langword="true"/> when the input repeats the capture's text at the
    /// position; the width is zero when it did not take part, in which case it
    /// matched.
    /// </returns>
    public static bool BackrefAt<TUnit, TEncoding>(
        ReadOnlySpan<TUnit> input, int pos, int from, int to, bool fold, bool unicode, out int width)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
        => BackrefAt<TUnit, TEncoding>(
            input, pos, from, to, fold, unicode, RegexUnicodeVersion.V17, out width);

    /// <returns>
    /// <see langword="true"/> when the input repeats the capture's text at the
    /// position; the width is zero when it did not take part, in which case it
    /// matched.
    /// </returns>
    public static bool BackrefAt<TUnit, TEncoding>(
        ReadOnlySpan<TUnit> input, int pos, int from, int to, bool fold, bool unicode,
        RegexUnicodeVersion version, out int width)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        var enc = default(TEncoding);
        width = 0;
        // A group that took no part matches the empty string, with width 0.
        if (from == -1)
        {
            return true;
        }

        int len = input.Length;
        int length = to - from;
        // Without folding in a unicode pattern the text is compared wholesale;
        // otherwise it is compared unit by unit or character by character.
        if (unicode && !fold)
        {
            // The input left at pos is checked to be long enough before slicing, so a short tail
            // fails instead of throwing.
            if (len - pos >= length && input.Slice(pos, length).SequenceEqual(input.Slice(from, length)))
            {
                width = length;
                return true;
            }

            return false;
        }

        // Outside unicode mode, characters are compared code unit by code unit. In unicode mode
        // they are decoded whole.
        bool raw = !unicode;
        // The fold tables are chosen by Unicode version and are needed only when folding.
        UnicodeTables? tables = fold ? UnicodeTables.For(version) : null;
        int at = pos;
        while (from < to)
        {
            int a = raw ? enc.UnitAt(input, from, out int n) : enc.Decode(input, from, out n);
            from += n;
            // A capture longer than what remains after pos fails.
            if (at >= len)
            {
                return false;
            }

            int b = raw ? enc.UnitAt(input, at, out n) : enc.Decode(input, at, out n);
            at += n;
            if (b != a)
            {
                // Characters that differ still match when folding maps both to the same canonical
                // form.
                if (!fold || tables!.Canonicalize(b, unicode) != tables.Canonicalize(a, unicode))
                {
                    return false;
                }
            }
        }

        // The width is what the repeat used in the input at pos, which may differ from the
        // capture's own length when folding.
        width = at - pos;
        return true;
    }

    // Whether the span from the position to the limit is already known to hold
    // no extra.
    private static bool ExtrasClear(MatchState? st, int pos, int limit)
    {
        // A null state never reports a span as clear, so every call with a null state searches.
        return st != null && pos >= st.ExtraFrom && limit <= st.ExtraTo;
    }

    // Where a scan from this position may start, past what is already known
    // to be clear.
    private static int ExtrasFrom(MatchState? st, int pos)
    {
        // When pos lies inside the span known to be clear, the scan can begin at its end.
        return st != null && pos >= st.ExtraFrom && pos < st.ExtraTo ? st.ExtraTo : pos;
    }

    // Where the next scan should run to: a chunk ahead when there is state to
    // remember it in, so a position with no extra near is paid a chunk rather
    // than the distance to the end of the input.
    private static int ExtrasTo(MatchState? st, int pos, int limit, int len)
    {
        // For example, with pos 100, limit 140 and a long input, the scan runs to 100 + 0x10000.
        // With no state it runs only to the limit.
        return st == null ? limit : Math.Max(limit, Math.Min(len, pos + CursorChunk));
    }

    // What a scan established is remembered so nothing at or above its start
    // is rescanned.  Returns the extra found before the limit, or -1.
    private static int ExtrasSeen(MatchState? st, int pos, int scanTo, int e, int limit)
    {
        if (st != null)
        {
            // When nothing was found, the whole scanned span is clear. Otherwise it is clear up to
            // the extra itself.
            int end = e < 0 ? scanTo : e;
            // A scan that starts inside or at the end of the clear span extends it. One that
            // starts elsewhere replaces it.
            if (pos >= st.ExtraFrom && pos <= st.ExtraTo)
            {
                st.ExtraTo = Math.Max(st.ExtraTo, end);
            }
            else
            {
                st.ExtraFrom = pos;
                st.ExtraTo = end;
            }
        }

        // An extra at or past the limit is not reported, but it stays recorded through the clear
        // span that ends at it.
        return e >= limit ? -1 : e;
    }

    // Searches a chunk at a time for the rare terminators, remembering the span
    // known to be free of them, and searches for line feeds and carriage
    // returns within it.
    /// <summary>The first line terminator at or after the position, or the end of the input.</summary>
    public static int EndOfLine<TUnit, TEncoding>(
        MatchState? st, ReadOnlySpan<TUnit> input, int at)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Line feed and carriage return are searched for unit by unit. U+2028 and U+2029 are
        // searched for a chunk at a time, and the span known to be free of them is kept in the
        // state.
        int len = input.Length;

        // A terminator at the start settles the question at once.
        if (at < len)
        {
            // Both common terminators are ASCII, so a single unit read is enough in either form.
            int unit = typeof(TUnit) == typeof(byte)
                ? MemoryMarshal.Cast<TUnit, byte>(input)[at]
                : MemoryMarshal.Cast<TUnit, char>(input)[at];
            if (unit == '\n' || unit == '\r')
            {
                return at;
            }
        }

        for (; at < len; )
        {
            int scanTo;
            // Inside the span known to hold no rare terminator, only LF and CR need to be searched
            // for.
            if (st != null && at >= st.RareFrom && at < st.RareTo)
            {
                scanTo = st.RareTo;
            }
            else
            {
                // A fresh chunk is searched for rare terminators. scanTo becomes the first one
                // found, or the end of the chunk.
                int end = Math.Min(len, at + CursorChunk);
                int sentinel = IndexOfRareTerminator(input, at, end);
                scanTo = sentinel < 0 ? end : sentinel;
                if (st != null)
                {
                    if (at >= st.RareFrom && at <= st.RareTo)
                    {
                        st.RareTo = Math.Max(st.RareTo, scanTo);
                    }
                    else
                    {
                        st.RareFrom = at;
                        st.RareTo = scanTo;
                    }
                }

                // A rare terminator at the position itself ends the line there.
                if (sentinel == at)
                {
                    return at;
                }
            }

            // An LF or CR before scanTo ends the line first.
            int stop = typeof(TUnit) == typeof(byte)
                ? MemoryMarshal.Cast<TUnit, byte>(input.Slice(at, scanTo - at)).IndexOfAny((byte)0x0A, (byte)0x0D)
                : MemoryMarshal.Cast<TUnit, char>(input.Slice(at, scanTo - at)).IndexOfAny('\n', '\r');
            if (stop >= 0)
            {
                return at + stop;
            }

            at = scanTo;
            // scanTo may be a rare terminator that was found, so it is checked within three units
            // and returned when it is one.
            if (at < len && IndexOfRareTerminator(input, at, Math.Min(len, at + 3)) == at)
            {
                return at;
            }
        }

        return len;
    }

    // In the byte form the two rare terminators, U+2028 and U+2029, are the
    // three bytes E2 80 A8 and E2 80 A9.
    private static int IndexOfRareTerminator<TUnit>(ReadOnlySpan<TUnit> input, int from, int to)
        where TUnit : unmanaged, IEquatable<TUnit>
    {
        // In the byte form, each E2 is checked for the 80 A8 or 80 A9 that follows it. The loop's
        // increment then moves past an E2 that is not a terminator.
        if (typeof(TUnit) == typeof(byte))
        {
            ReadOnlySpan<byte> b = MemoryMarshal.Cast<TUnit, byte>(input);
            for (int pos = from; pos < to; pos++)
            {
                int off = b.Slice(pos, to - pos).IndexOf((byte)0xE2);
                if (off < 0)
                {
                    return -1;
                }

                pos += off;
                // The bound is the whole input, so a sequence that begins before `to` is still
                // recognised.
                if (pos + 2 < b.Length && b[pos + 1] == 0x80 && (b[pos + 2] == 0xA8 || b[pos + 2] == 0xA9))
                {
                    return pos;
                }
            }

            return -1;
        }

        ReadOnlySpan<char> c = MemoryMarshal.Cast<TUnit, char>(input);
        // In UTF-16 each of the two characters is a single unit.
        int at = c.Slice(from, to - from).IndexOfAny('\u2028', '\u2029');
        return at < 0 ? -1 : from + at;
    }

    // Where a run of one ASCII unit ends.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int EndOfRun<TUnit, TEncoding>(
        int c, ReadOnlySpan<TUnit> input, int at)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The run ends at the first unit that is not c, or at the end of the input.
        var enc = default(TEncoding);
        int off = input.Slice(at).IndexOfAnyExcept(enc.AsciiUnit(c));
        return off < 0 ? input.Length : at + off;
    }

    // One anchored attempt: the generated runner where there is one, then the
    // anchored automaton, and the interpreter when the automaton gives up.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Run<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int start, out int end)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // A generated runner, when there is one, takes every anchored attempt.
        if (p.Runner != null)
        {
            return typeof(TUnit) == typeof(byte)
                ? p.Runner.Run(p, st, MemoryMarshal.Cast<TUnit, byte>(input), start, out end)
                : p.Runner.Run(p, st, MemoryMarshal.Cast<TUnit, char>(input), start, out end);
        }

        // Find returns the end of the match, another negative value on failure, and -2 when the
        // automaton gives up. Only -2 falls through to the interpreter.
        AnchoredAutomaton? forward = p.Automata().Anchored;
        if (forward != null)
        {
            end = forward.Find<TUnit, TEncoding>(input, start);
            if (end != -2)
            {
                return end >= 0;
            }
        }

        // The interpreter is the last resort and handles every instruction the program holds.
        return Interpret<TUnit, TEncoding>(p, st, input, start, out end);
    }

    /// <summary>Interprets one match, leaving the end position in <paramref name="end"/>.</summary>
    /// <returns>Whether the pattern matched.</returns>
    public static bool Interpret<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int start, out int end)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // The interpreter is a loop: each instruction either advances pc or breaks to Backtrack,
        // which restores the next saved decision. Caps, Tmp and Counts are changed in place, and
        // every change is pushed as an undo entry.
        end = -1;
        var enc = default(TEncoding);
        Inst[] code = p.Insts;
        Quick[] quick = p.Quick;
        // Push may replace the stack array with a larger one. It is written back to st.Stack on
        // every exit and before each check.
        Entry[] stack = st.Stack;
        int[] caps = st.Caps;
        int[] saves = st.Tmp;
        int[] counts = st.Counts;
        int sp = 0;
        int pc = 0;

        bool units = p.Units;
        int len = input.Length;
        // A local copy of the budget is spent in the loop and written back to st.Steps whenever
        // the loop exits.
        long steps = st.Steps;
        int pos = start;
        bool memo = st.MemoOn;
        ulong[] memoBits = st.Memo;

        while (true)
        {
            // Each instruction costs one step. Once the budget is spent, Check decides whether to
            // go on, looking at the stack depth given.
            steps--;
            if (steps < 0)
            {
                st.Stack = stack;
                if (!st.Check(sp))
                {
                    // A failed check leaves the budget at zero and reports no match.
                    st.Steps = 0;
                    return false;
                }

                // Check may change MemoOn and Memo, so both are read again after it.
                steps = CheckEvery;
                memo = st.MemoOn;
                memoBits = st.Memo;
            }

            ref Inst i = ref code[pc];
            // Each case either continues with a new pc or breaks to the Backtrack call below the
            // switch.
            switch (i.Op)
            {
                // An ASCII unit is compared directly. Any other unit is read as a whole character,
                // so pos advances by its width.
                case Op.Char:
                    if (pos >= len)
                    {
                        break;
                    }

                    int chr = enc.Unit(input, pos);
                    if (chr < 0x80)
                    {
                        if (chr != i.R)
                        {
                            break;
                        }

                        pos++;
                    }
                    else
                    {
                        if ((units ? enc.UnitAt(input, pos, out int n) : enc.Decode(input, pos, out n))
                            != i.R)
                        {
                            break;
                        }

                        pos += n;
                    }

                    pc++;
                    continue;

                // ASCII goes through HasAscii. Other characters are decoded and looked up with
                // Contains.
                case Op.Set:
                    if (pos >= len)
                    {
                        break;
                    }

                    CharSet set = i.Set!;
                    int ch = enc.Unit(input, pos);
                    if (ch < 0x80)
                    {
                        if (!set.HasAscii(ch))
                        {
                            break;
                        }

                        pos++;
                    }
                    else
                    {
                        int c = units ? enc.UnitAt(input, pos, out int n) : enc.Decode(input, pos, out n);
                        if (!set.Contains(c))
                        {
                            break;
                        }

                        pos += n;
                    }

                    pc++;
                    continue;

                // LiteralAt compares the literal numbered i.Lit at pos and reports its width.
                case Op.Lit:
                    if (!enc.LiteralAt(input, pos, p, i.Lit, out int w))
                    {
                        break;
                    }

                    pos += w;
                    pc++;
                    continue;

                // The backward forms match the character that ends at pos and move pos back by its
                // width, as a lookbehind body needs.
                case Op.CharBack:
                case Op.SetBack:
                    if (pos <= 0)
                    {
                        break;
                    }

                    // The unit just before pos is read first. A non-ASCII unit is decoded
                    // backwards so that the whole character is taken.
                    int prior = enc.Unit(input, pos - 1);
                    int priorWidth = 1;
                    if (prior >= 0x80)
                    {
                        prior = units ? enc.UnitBefore(input, pos, out priorWidth) : enc.DecodeBefore(input, pos, out priorWidth);
                    }

                    if (i.Op == Op.CharBack ? prior != i.R : !i.Set!.Contains(prior))
                    {
                        break;
                    }

                    pos -= priorWidth;
                    pc++;
                    continue;

                // Bol and Eol hold only at the very start and end of the input. LineStart and
                // LineEnd also hold next to a line terminator.
                case Op.Bol:
                    if (pos == 0)
                    {
                        pc++;
                        continue;
                    }

                    break;

                case Op.Eol:
                    if (pos == len)
                    {
                        pc++;
                        continue;
                    }

                    break;

                case Op.WordBoundary:
                case Op.NotWordBoundary:
                    // Only the units on either side are tested. In "a b" at 1, before is true and
                    // after is false, so a boundary holds.
                    bool before = pos > 0 && Utf8Encoding.IsWordUnit(enc.Unit(input, pos - 1));
                    bool after = pos < len && Utf8Encoding.IsWordUnit(enc.Unit(input, pos));
                    // A boundary holds where exactly one side is a word unit, and NotWordBoundary
                    // inverts the test.
                    if ((before != after) != (i.Op == Op.WordBoundary))
                    {
                        break;
                    }

                    pc++;
                    continue;

                case Op.LineStart:
                    if (pos == 0 || enc.IsLineTerminatorBefore(input, pos))
                    {
                        pc++;
                        continue;
                    }

                    break;

                case Op.LineEnd:
                    if (pos == len || enc.IsLineTerminatorAt(input, pos))
                    {
                        pc++;
                        continue;
                    }

                    break;

                case Op.WordBoundaryFold:
                case Op.NotWordBoundaryFold:
                {
                    // The folding form decodes the whole characters on each side, so the long s
                    // and the Kelvin sign count as word characters.
                    bool pre = pos > 0 && IsFoldWordRune(enc.DecodeBefore(input, pos, out _));
                    bool post = pos < len && IsFoldWordRune(enc.Decode(input, pos, out _));
                    if ((pre != post) != (i.Op == Op.WordBoundaryFold))
                    {
                        break;
                    }

                    pc++;
                    continue;
                }

                case Op.Jmp:
                    // X is the jump target.
                    pc = i.X;
                    continue;

                case Op.Split:
                    if (memo && i.M != 0)
                    {
                        // The key names this memo point at this position, including whether the
                        // point's loops just made an empty copy here.
                        int key = MemoIndex(p, st, i.M, pos);
                        if (MemoBit(memoBits, key))
                        {
                            // A set bit means every path from this point and position failed
                            // before, so it fails at once.
                            break;
                        }

                        // A failure mark, recorded when everything above it fails.
                        if (sp < MaxMarkDepth)
                        {
                            // The mark is only pushed below MaxMarkDepth. Above that depth nothing
                            // is recorded, and the split runs without one.
                            Push(ref stack, ref sp, Entry.Mark, 0, key, 0);
                        }
                    }

                    // Each branch's quick filter is tested at pos. When one branch is ruled out,
                    // the other is taken without a choice point. When both are, the split fails.
                    if (!quick[i.Y].Allows<TUnit, TEncoding>(input, pos))
                    {
                        if (!quick[i.X].Allows<TUnit, TEncoding>(input, pos))
                        {
                            break;
                        }

                        pc = i.X;
                        continue;
                    }

                    if (!quick[i.X].Allows<TUnit, TEncoding>(input, pos))
                    {
                        pc = i.Y;
                        continue;
                    }

                    // X is tried first and Y is saved as the choice to take on failure.
                    Push(ref stack, ref sp, Entry.Choice, i.Y, pos, 0);
                    pc = i.X;
                    continue;

                case Op.SaveTmp:
                {
                    int saveIndex = i.A;
                    // The old value is pushed so that backtracking can restore it.
                    Push(ref stack, ref sp, Entry.Tmp, saveIndex, saves[saveIndex], 0);
                    saves[saveIndex] = pos;
                    pc++;
                    continue;
                }

                case Op.Capture:
                {
                    int group = i.A;
                    // The old pair is pushed for undo before it is overwritten.
                    Push(ref stack, ref sp, Entry.Cap, group, caps[2 * group], caps[2 * group + 1]);
                    // With Flag set, the capture was made going backwards, so pos is its start and
                    // the saved position is its end.
                    if (i.Flag)
                    {
                        caps[2 * group] = pos;
                        caps[2 * group + 1] = saves[group];
                    }
                    else
                    {
                        caps[2 * group] = saves[group];
                        caps[2 * group + 1] = pos;
                    }

                    pc++;
                    continue;
                }

                case Op.Clear:
                    // Each group cleared is paid for here like any other work.
                    steps -= i.B - i.A;
                    // Groups A to B inclusive are cleared. Only a group that was set gets an undo
                    // entry.
                    for (int g = i.A; g <= i.B; g++)
                    {
                        if (caps[2 * g] != -1)
                        {
                            Push(ref stack, ref sp, Entry.Cap, g, caps[2 * g], caps[2 * g + 1]);
                            caps[2 * g] = -1;
                            caps[2 * g + 1] = -1;
                        }
                    }

                    pc++;
                    continue;

                case Op.Backref:
                {
                    int g = i.A;
                    int from = caps[2 * g];
                    // A group that took no part matches empty, as in BackrefAt.
                    if (from == -1)
                    {
                        pc++;
                        continue;
                    }

                    int unitsLong = caps[2 * g + 1] - from;
                    // The unit sequences are compared exactly, after a length check so the slice
                    // cannot run past the end.
                    if (len - pos < unitsLong
                        || !input.Slice(pos, unitsLong).SequenceEqual(input.Slice(from, unitsLong)))
                    {
                        break;
                    }

                    // A step is charged per 8 units compared, so an 80-unit repeat costs 10.
                    steps -= unitsLong >> 3;
                    pos += unitsLong;
                    pc++;
                    continue;
                }

                case Op.BackrefBack:
                {
                    int g = i.A;
                    int from = caps[2 * g];
                    int until = caps[2 * g + 1];
                    if (from == -1)
                    {
                        pc++;
                        continue;
                    }

                    int unitsLong = until - from;
                    // The repeat must fit before pos, and it is compared with the units that end
                    // at pos.
                    if (pos < unitsLong
                        || !input.Slice(pos - unitsLong, unitsLong)
                               .SequenceEqual(input.Slice(from, unitsLong)))
                    {
                        break;
                    }

                    steps -= unitsLong >> 3;
                    pos -= unitsLong;
                    pc++;
                    continue;
                }

                case Op.BackrefFold:
                case Op.BackrefUnits:
                {
                    int g = i.A;
                    int from = caps[2 * g];
                    if (from == -1)
                    {
                        pc++;
                        continue;
                    }

                    // i.B carries the Unicode version for the fold tables, and i.Flag is passed to
                    // Canonicalize as its unicode flag.
                    int until = caps[2 * g + 1];
                    steps -= (until - from) >> 3;
                    int q = pos;
                    bool ok = true;
                    bool fold = i.Op == Op.BackrefFold;
                    UnicodeTables? tables = fold ? UnicodeTables.For((RegexUnicodeVersion)i.B) : null;
                    while (from < until && ok)
                    {
                        int a = units ? enc.UnitAt(input, from, out int n) : enc.Decode(input, from, out n);
                        from += n;
                        // The input ending before the capture does is a failure.
                        if (q >= len)
                        {
                            ok = false;
                            break;
                        }

                        int b = units ? enc.UnitAt(input, q, out n) : enc.Decode(input, q, out n);
                        q += n;
                        if (b != a)
                        {
                            // Differing characters still match only when folding maps them to the
                            // same form.
                            ok = fold && tables!.Canonicalize(b, i.Flag) == tables.Canonicalize(a, i.Flag);
                        }
                    }

                    if (!ok)
                    {
                        break;
                    }

                    pos = q;
                    pc++;
                    continue;
                }

                case Op.BackrefFoldBack:
                case Op.BackrefUnitsBack:
                {
                    int g = i.A;
                    int from = caps[2 * g];
                    int until = caps[2 * g + 1];
                    if (from == -1)
                    {
                        pc++;
                        continue;
                    }

                    // The backward form walks both the capture and the input from their ends, one
                    // character at a time.
                    steps -= (until - from) >> 3;
                    int q = pos;
                    bool ok = true;
                    bool fold = i.Op == Op.BackrefFoldBack;
                    UnicodeTables? tables = fold ? UnicodeTables.For((RegexUnicodeVersion)i.B) : null;
                    while (from < until && ok)
                    {
                        int a = units
                            ? enc.UnitBefore(input, until, out int n)
                            : enc.DecodeBefore(input, until, out n);
                        until -= n;
                        if (q == 0)
                        {
                            ok = false;
                            break;
                        }

                        int b = units ? enc.UnitBefore(input, q, out n) : enc.DecodeBefore(input, q, out n);
                        q -= n;
                        if (b != a)
                        {
                            ok = fold && tables!.Canonicalize(b, i.Flag) == tables.Canonicalize(a, i.Flag);
                        }
                    }

                    if (!ok)
                    {
                        break;
                    }

                    pos = q;
                    pc++;
                    continue;
                }

                case Op.Look:
                    // The look's quick filter can rule out its body before any frame is pushed.
                    if (!quick[pc].Allows<TUnit, TEncoding>(input, pos))
                    {
                        break;
                    }

                    // A Look or LookNeg frame saves the position. A negative look's frame also
                    // saves X, the instruction to go on with when its body fails.
                    Push(ref stack, ref sp, i.Flag ? Entry.LookNeg : Entry.Look, i.X, pos, 0);
                    pc++;
                    continue;

                case Op.LookOk:
                {
                    // The body of a positive look matched: the position goes back
                    // to where the look began, and of the entries above its frame
                    // only the undo entries are kept.
                    int j = sp - 1;
                    // The body of a positive look leaves its Look frame below everything it
                    // pushed, so the scan down always finds it.
                    while (stack[j].Kind != Entry.Look)
                    {
                        j--;
                    }

                    // The position goes back to where the look began, because a look consumes
                    // nothing.
                    pos = stack[j].Pos;
                    int keep = j;
                    for (int q = j + 1; q < sp; q++)
                    {
                        // Kinds from Tmp up are undo entries for saves, captures and counts; keeping
                        // them lets outer backtracking undo the look's effects, while its choice
                        // points are dropped so the look does not re-enter.
                        if (stack[q].Kind >= Entry.Tmp)
                        {
                            stack[keep++] = stack[q];
                        }
                    }

                    // The kept undo entries move down over the frame, so the Look frame itself is
                    // dropped too.
                    sp = keep;
                    pc++;
                    continue;
                }

                case Op.LookFail:
                {
                    // The body of a negative look matched: everything above its
                    // frame is undone, and the frame goes with it.
                    while (sp > 0)
                    {
                        Entry entry = stack[--sp];
                        if (entry.Kind == Entry.LookNeg)
                        {
                            // The LookNeg frame is popped, and breaking to Backtrack makes the
                            // negative look fail at the position below it.
                            break;
                        }

                        st.Undo(in entry);
                    }

                    break;
                }

                case Op.Rep:
                {
                    // Greedy single-character repetition, consumed without a
                    // stack frame per character: one entry records the longest
                    // and the shortest end, and gives back one element at a time.
                    int runStart = pos;
                    int count = 0;
                    int matchEnd = pos;
                    CharSet? rset = i.Set;
                    int cap = i.Max;
                    int need = i.Min;
                    // This fast path covers unbounded runs with a minimum of at most one, over a
                    // set or an ASCII character, where a vectorised search finds the end of the
                    // run.
                    if (cap < 0 && need <= 1 && (rset != null || i.R < 0x80))
                    {
                        if (need == 1)
                        {
                            // A minimum of one needs one element first, and its end is the
                            // shortest end.
                            int once = One<TUnit, TEncoding>(in i, input, pos, units);
                            if (once == 0)
                            {
                                break;
                            }

                            pos += once;
                            matchEnd = pos;
                        }

                        if (pos < len)
                        {
                            // The next unit is peeked at before the run search. For a non-ASCII
                            // unit, HasNonAscii is only a hint, and EndOfRun then checks each
                            // character exactly.
                            if (rset != null
                                    ? enc.Unit(input, pos) < 0x80
                                        ? rset.HasAscii(enc.Unit(input, pos))
                                        : rset.HasNonAscii
                                    : enc.Unit(input, pos) == i.R)
                            {
                                pos = rset == null
                                    ? EndOfRun<TUnit, TEncoding>(i.R, input, pos)
                                    : rset.IsLineRest
                                        ? EndOfLine<TUnit, TEncoding>(st, input, pos)
                                        : EndOfRun<TUnit, TEncoding>(rset, input, pos, units);
                            }
                        }

                        // Every element of the run counts, so count is set to the minimum, which
                        // is all the test below needs.
                        count = need;
                    }
                    else if (rset != null)
                    {
                        // For larger caps, AsciiRun takes the ASCII prefix of the run at once.
                        // Each ASCII unit is one element, so units consumed equal count.
                        if (cap >= 12)
                        {
                            pos = AsciiRun<TUnit, TEncoding>(rset, input, pos, cap, units);
                            count = pos - runStart;
                            if (count >= need)
                            {
                                matchEnd = runStart + need;
                            }
                        }

                        // The loop goes on element by element, through any non-ASCII part, until
                        // the cap or a non-member.
                        while (count != cap && pos < len)
                        {
                            int c = enc.Unit(input, pos);
                            if (c < 0x80)
                            {
                                if (!rset.HasAscii(c))
                                {
                                    break;
                                }

                                pos++;
                            }
                            else
                            {
                                int c2 = units ? enc.UnitAt(input, pos, out int n) : enc.Decode(input, pos, out n);
                                if (!rset.Contains(c2))
                                {
                                    break;
                                }

                                pos += n;
                            }

                            count++;
                            if (count == need)
                            {
                                matchEnd = pos;
                            }
                        }
                    }
                    else
                    {
                        // A single character, bounded or not ASCII, is matched one element at a
                        // time.
                        int rune = i.R;
                        while (count != cap && pos < len)
                        {
                            int c = enc.Unit(input, pos);
                            int n = 1;
                            if (c >= 0x80)
                            {
                                c = units ? enc.UnitAt(input, pos, out n) : enc.Decode(input, pos, out n);
                            }

                            if (c != rune)
                            {
                                break;
                            }

                            pos += n;
                            count++;
                            if (count == need)
                            {
                                matchEnd = pos;
                            }
                        }
                    }

                    // The run is charged in work by its length in units.
                    steps -= pos - runStart >> 3;
                    // A run shorter than the minimum fails.
                    if (count < need)
                    {
                        break;
                    }

                    // An atomic run keeps its longest end and never gives any of it back.
                    if (i.Atomic)
                    {
                        pc++;
                        continue;
                    }

                    if (memo && i.M != 0)
                    {
                        // The key is taken at the longest end of the run.
                        int key = MemoIndex(p, st, i.M, pos);
                        if (MemoBit(memoBits, key))
                        {
                            // The longest end failed before: only the shorter
                            // ends remain.
                            if (pos > matchEnd)
                            {
                                // Even when the longest end has failed before, the entry still
                                // offers the shorter ends, each of which is keyed and checked
                                // again when it is reached.
                                Push(ref stack, ref sp, Entry.Rep, pc + 1, pos, matchEnd);
                            }

                            break;
                        }

                        // A mark is pushed only when there is no Rep entry. When there is one, the
                        // Rep entry sets this bit itself when it backtracks.
                        if (pos == matchEnd && sp < MaxMarkDepth)
                        {
                            Push(ref stack, ref sp, Entry.Mark, 0, key, 0);
                        }
                    }

                    if (pos > matchEnd)
                    {
                        // The entry's Pc is the continuation, Pos is the longest end, and A is the
                        // shortest end.
                        Push(ref stack, ref sp, Entry.Rep, pc + 1, pos, matchEnd);
                    }

                    pc++;
                    continue;
                }

                case Op.RepLazy:
                {
                    // The lazy form takes only its minimum now. Its entry takes one more element
                    // each time the rest fails.
                    int count = 0;
                    while (count < i.Min)
                    {
                        int width = One<TUnit, TEncoding>(in i, input, pos, units);
                        if (width == 0)
                        {
                            break;
                        }

                        pos += width;
                        count++;
                    }

                    steps -= count >> 3;
                    // Too few elements for the minimum is a failure.
                    if (count != i.Min)
                    {
                        break;
                    }

                    if (memo && i.M != 0)
                    {
                        int key = MemoIndex(p, st, i.M, pos);
                        if (MemoBit(memoBits, key))
                        {
                            // Nothing is left to try once the maximum is reached;
                            // before it, the entry tries one more copy.
                            if (count == i.Max)
                            {
                                // At the maximum, a known failure leaves nothing to try.
                                break;
                            }

                            // The continuation is skipped at once, and the entry will try one more
                            // element.
                            Push(ref stack, ref sp, Entry.RepLazy, pc, pos, count);
                            break;
                        }

                        // A mark is pushed only when no RepLazy entry is coming, since the entry
                        // sets its own bit on backtracking.
                        if (count == i.Max && sp < MaxMarkDepth)
                        {
                            Push(ref stack, ref sp, Entry.Mark, 0, key, 0);
                        }
                    }

                    if (count != i.Max)
                    {
                        // The entry saves this instruction, the end reached and the count taken.
                        Push(ref stack, ref sp, Entry.RepLazy, pc, pos, count);
                    }

                    pc++;
                    continue;
                }

                case Op.LoopInit:
                {
                    int g = i.A;
                    // Both counters are saved for undo. A last position of -1 means no copy has
                    // been made yet.
                    Push(ref stack, ref sp, Entry.Counter, g, counts[2 * g], counts[2 * g + 1]);
                    counts[2 * g] = 0;
                    counts[2 * g + 1] = -1;
                    pc++;
                    continue;
                }

                case Op.Loop:
                {
                    int g = i.A;
                    long done = counts[2 * g];
                    long min = i.Min;

                    // Another copy needs what its shortest one consumes, the
                    // copies still owed need at least their share of what is
                    // left, and a copy past the minimum must consume something.
                    long need = i.Need;
                    // For example, with a minimum of 3, one copy done, an Iter of 2 and a Need of
                    // 1, the loop fails when fewer than 1 + 2 × 2 = 5 units remain. The third test
                    // rejects a copy past the minimum that ended where the previous one did.
                    if (len - pos < need
                        || done < min && i.Iter != 0 && len - pos - need < (min - done) * i.Iter
                        || done > min && pos == counts[2 * g + 1])
                    {
                        break;
                    }

                    // Below the minimum there is no choice to make: pc + 1 is the body.
                    if (done < min)
                    {
                        pc++;
                        continue;
                    }

                    // Once the maximum is reached, the loop exits to X.
                    if (i.Max >= 0 && done >= i.Max)
                    {
                        pc = i.X;
                        continue;
                    }

                    // The same failure cache as in Split guards the choice between another copy
                    // and leaving.
                    if (memo && i.M != 0)
                    {
                        int key = MemoIndex(p, st, i.M, pos);
                        if (MemoBit(memoBits, key))
                        {
                            break;
                        }

                        if (sp < MaxMarkDepth)
                        {
                            Push(ref stack, ref sp, Entry.Mark, 0, key, 0);
                        }
                    }

                    // X is the exit and pc + 1 the body. When either one's quick filter rejects
                    // pos, the other is taken with no choice point.
                    if (!quick[i.X].Allows<TUnit, TEncoding>(input, pos))
                    {
                        pc++;
                        continue;
                    }

                    if (!quick[pc + 1].Allows<TUnit, TEncoding>(input, pos))
                    {
                        pc = i.X;
                        continue;
                    }

                    // Flag makes the loop lazy: the body is saved and the exit is tried first. A
                    // greedy loop saves the exit and takes the body.
                    if (i.Flag)
                    {
                        Push(ref stack, ref sp, Entry.Choice, pc + 1, pos, 0);
                        pc = i.X;
                        continue;
                    }

                    Push(ref stack, ref sp, Entry.Choice, i.X, pos, 0);
                    pc++;
                    continue;
                }

                case Op.LoopIter:
                {
                    int g = i.A;

                    // The count and the position of the last copy, restored on
                    // backtracking.
                    Push(ref stack, ref sp, Entry.Counter, g, counts[2 * g], counts[2 * g + 1]);
                    // The count rises and the copy's start is recorded, and the Loop test uses it
                    // to reject an empty copy.
                    counts[2 * g]++;
                    counts[2 * g + 1] = pos;
                    pc++;
                    continue;
                }

                case Op.Match:
                    // The budget and the stack are written back, because the state is reused by
                    // the next attempt.
                    st.Steps = steps;
                    st.Stack = stack;
                    end = pos;
                    return true;

                case Op.Fail:
                    break;

                default:
                    throw new InvalidOperationException("Unknown instruction " + i.Op);
            }

            // A false result means every decision is used up, so the attempt fails.
            if (!Backtrack<TUnit, TEncoding>(
                    p, st, input, ref stack, ref sp, ref pc, ref pos, ref steps, memo, memoBits))
            {
                break;
            }
        }

        st.Steps = steps;
        st.Stack = stack;
        return false;
    }

    /// <summary>
    /// Takes the next decision from a stack that failed part way through,
    /// updating the caller's program point, position and step budget.
    /// </summary>
    /// <returns>
    /// <see langword="false"/> once the stack is empty.
    /// </returns>
    public static bool Backtrack<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input,
        ref Entry[] stack, ref int sp, ref int pc, ref int pos, ref long steps,
        bool memo, ulong[] memoBits)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        // Entries are popped until one gives a new place to resume. Undo entries are applied on
        // the way, and memo bits are set for the places that failed.
        var enc = default(TEncoding);
        Inst[] code = p.Insts;
        Quick[] quick = p.Quick;
        bool units = p.Units;
        while (true)
        {
            if (sp == 0)
            {
                return false;
            }

            // The top entry is read without popping it. Each case decides whether it stays,
            // changes in place or goes.
            int top = sp - 1;
            Entry e = stack[top];
            bool resume = false;

            switch (e.Kind)
            {
                case Entry.Choice:
                    // A choice point: resume at the other branch.
                    pc = e.Pc;
                    pos = e.Pos;
                    sp--;
                    resume = true;
                    break;

                case Entry.Rep:
                {
                    // A greedy repetition gives back one element, or jumps to
                    // the last place its continuation can start at.
                    ref Inst inst = ref code[e.Pc - 1];
                    // Reaching this entry means the continuation failed at e.Pos, so that bit is
                    // set.
                    bool marked = memo && inst.M != 0;
                    if (marked)
                    {
                        SetMemoBit(memoBits, MemoIndex(p, st, inst.M, e.Pos));
                    }

                    int from;
                    // Without marks, a long run behind an ASCII-only filter can jump straight to
                    // the last place the continuation's filter allows, instead of stepping back
                    // one element at a time.
                    if (!marked && e.Pos - e.A >= 16 && quick[e.Pc].AsciiOnly)
                    {
                        int lastAllowed = enc.LastAllowed(input, e.A, e.Pos, ref quick[e.Pc]);
                        // When no place in the run is allowed, the entry is dropped.
                        if (lastAllowed < 0)
                        {
                            sp--;
                            break;
                        }

                        from = lastAllowed;
                    }
                    else
                    {
                        // Otherwise one element is given back, whose width GiveBack measures.
                        from = e.Pos - GiveBack<TUnit, TEncoding>(input, e.Pos, units);
                    }

                    // The entry keeps the new end, so the next failure gives back from there.
                    stack[top].Pos = from;
                    pc = e.Pc;
                    pos = from;
                    // Once the end has fallen to the shortest one, this is the entry's last try.
                    bool lastTry = from <= e.A;

                    bool rejected = !quick[pc].Allows<TUnit, TEncoding>(input, pos);
                    if (marked && !rejected)
                    {
                        // A place that already failed is rejected. On the last try, the entry
                        // becomes a Mark, so that a failure of the continuation there is recorded
                        // too.
                        int key = MemoIndex(p, st, inst.M, pos);
                        if (MemoBit(memoBits, key))
                        {
                            rejected = true;
                        }
                        else if (lastTry)
                        {
                            stack[top] = new Entry(Entry.Mark, 0, key, 0);
                            resume = true;
                            break;
                        }
                    }

                    if (lastTry)
                    {
                        sp--;
                    }

                    // A rejected place costs a step. The loop then retries the same entry, or the
                    // one below it if this was the last try.
                    if (rejected)
                    {
                        steps--;
                        break;
                    }

                    resume = true;
                    break;
                }

                case Entry.RepLazy:
                {
                    // A lazy repetition takes one more element.
                    ref Inst inst = ref code[e.Pc];

                    bool marked = memo && inst.M != 0;
                    if (marked)
                    {
                        // The continuation failed at e.Pos with this count, so that bit is set.
                        SetMemoBit(memoBits, MemoIndex(p, st, inst.M, e.Pos));
                    }

                    int width = One<TUnit, TEncoding>(in inst, input, e.Pos, units);
                    // When no further element fits, the entry is dropped.
                    if (width == 0)
                    {
                        sp--;
                    }
                    else
                    {
                        int end = e.Pos + width;
                        int taken = e.A + 1;
                        stack[top].Pos = end;
                        stack[top].A = taken;
                        pc = e.Pc + 1;
                        pos = end;
                        // Reaching the maximum is this entry's last extension.
                        bool stopped = taken == inst.Max;
                        if (marked)
                        {
                            int key = MemoIndex(p, st, inst.M, pos);
                            // A known failure at the new end moves straight on: to the next step
                            // of this entry, or to the entry below at the maximum.
                            if (MemoBit(memoBits, key))
                            {
                                // Past the maximum there is no place left for
                                // the entry to go.
                                if (stopped)
                                {
                                    sp--;
                                }

                                steps--;
                                break;
                            }

                            if (stopped)
                            {
                                // At the maximum the entry becomes a Mark, so that a failure of
                                // the continuation at this end is recorded.
                                stack[top] = new Entry(Entry.Mark, 0, key, 0);
                                resume = true;
                                break;
                            }
                        }

                        if (stopped)
                        {
                            sp--;
                        }

                        resume = true;
                    }

                    break;
                }

                case Entry.Mark:
                    // A failure mark: everything above it failed.
                    SetMemoBit(memoBits, e.Pos);
                    sp--;
                    break;

                case Entry.Look:
                    // A positive look whose body failed.
                    sp--;
                    break;

                case Entry.LookNeg:
                    // A negative look whose body failed: go on after it.
                    pc = e.Pc;
                    pos = e.Pos;
                    sp--;
                    resume = true;
                    break;

                default:
                    // Tmp, Cap and Counter frames restore saved positions, captures and loop counts.
                    st.Undo(in e);
                    sp--;
                    break;
            }

            // Only a Choice, a LookNeg or a repetition with a new place to try returns, and every
            // other entry keeps the loop popping.
            if (resume)
            {
                return true;
            }
        }
    }
}
