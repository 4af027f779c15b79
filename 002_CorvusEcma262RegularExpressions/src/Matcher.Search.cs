using System;

namespace Corvus.Ecma262.RegularExpressions;

public static partial class Matcher
{
    // Finds the leftmost match at or after the start, choosing the candidate
    // strategy the program's hints allow. Every strategy tries starts in
    // increasing order and passes over only starts that cannot begin a match.
    private static bool Search<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int start, bool sticky,
        ref CandidateScan scan, out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        var enc = default(TEncoding);
        int len = input.Length;
        bool units = p.Units;
        from = -1;
        to = -1;

        // Unless a strategy below says otherwise, a later draw resumes as a first-set scan from its
        // own start.
        scan.Kind = CandidateScan.First;
        scan.Next = start;
        scan.Floor = len;
        scan.Last = -1;

        // Too little input for the shortest match, or a start past the end, matches nothing.
        if (len - start < p.Need)
        {
            return false;
        }

        // A sticky search has one place to try, and an anchored pattern can only match at 0.
        if (sticky || p.Anchored)
        {
            if (p.Anchored && start != 0)
            {
                return false;
            }

            from = start;
            return Run<TUnit, TEncoding>(p, st, input, start, out to);
        }

        if (p.Runner is { OwnsSearch: true })
        {
            scan.Kind = CandidateScan.Emitted;
            return ScanWith<TUnit, TEncoding>(p, st, input, ref scan, out from, out to);
        }

        // Every match begins with the literal prefix, so only its occurrences are tried.
        if (enc.PrefixLength(p) != 0)
        {
            for (int next = start; ;)
            {
                int at = enc.IndexOfPrefix(input, next, p);
                if (at < 0 || len - at < p.Need)
                {
                    return false;
                }

                from = at;
                if (Run<TUnit, TEncoding>(p, st, input, at, out to))
                {
                    return true;
                }

                if (st.Stop != MatchStop.None)
                {
                    return false;
                }

                next = enc.NextStart(input, at);
            }
        }

        // Every match begins with one spelling of the leading forms; a spelling the needle cannot
        // place moves the candidate back to the first start that could reach it.
        if (enc.HasCaseNeedle(p))
        {
            for (int next = start; ;)
            {
                int at = ExtraStartCase<TUnit, TEncoding>(p, st, input, next, enc.IndexOfCasePrefix(input, next, p));
                if (at < 0)
                {
                    return false;
                }

                at = enc.AlignStart(input, at, units);
                if (len - at < p.Need)
                {
                    return false;
                }

                from = at;
                if (Run<TUnit, TEncoding>(p, st, input, at, out to))
                {
                    return true;
                }

                if (st.Stop != MatchStop.None)
                {
                    return false;
                }

                next = enc.NextStart(input, at);
            }
        }

        if (p.RequiredUtf16.Length != 0)
        {
            int offset = enc.RequiredOffset(p);
            if (offset < 0 && p.RequiredCountMax >= 0)
            {
                // The literal lies between RequiredCount and RequiredCountMax characters after the
                // start.
                return SearchWindow<TUnit, TEncoding>(
                    p, st, input, start, p.RequiredCount, p.RequiredCountMax, null, out from, out to);
            }

            // The literal lies a fixed number of units, or of characters, after the start: each
            // occurrence gives one start, read back as NextStart reads it.
            scan.Kind = CandidateScan.Fixed;
            scan.Next = start + (offset >= 0 ? offset : p.RequiredCount);
            scan.Floor = start;
            while (true)
            {
                int at = enc.IndexOfRequired(input, scan.Next, p);
                if (at < 0)
                {
                    return false;
                }

                scan.Next = enc.NextStart(input, at);
                int s = offset >= 0 ? at - offset : enc.WalkBack(input, at, p.RequiredCount, scan.Floor, units);
                if (s < 0)
                {
                    continue;
                }

                if (len - s < p.Need)
                {
                    return false;
                }

                scan.Floor = enc.NextStart(input, s);
                from = s;
                if (Run<TUnit, TEncoding>(p, st, input, s, out to))
                {
                    return true;
                }

                if (st.Stop != MatchStop.None)
                {
                    return false;
                }
            }
        }

        if (p.AfterLoopUtf16.Length != 0 || p.AfterLoopAlternation != null)
        {
            return SearchAfterLoop<TUnit, TEncoding>(p, st, input, start, out from, out to);
        }

        if (p.RequiredAlternation is { } alternation)
        {
            if (p.RequiredAlternationHi > 0)
            {
                // Some arm's literal lies inside the match, up to RequiredAlternationHi characters
                // after the start.
                return SearchWindow<TUnit, TEncoding>(
                    p, st, input, start, p.RequiredAlternationLo, p.RequiredAlternationHi, alternation,
                    out from, out to);
            }

            // Every arm begins the match, so each hit is a start, read as NextStart reads it.
            scan.Kind = CandidateScan.Alternation;
            scan.Next = start;
            while (true)
            {
                int at = ExtraStart<TUnit, TEncoding>(
                    st, input, scan.Next, enc.IndexOfAlternation(input, scan.Next, alternation), alternation);
                if (at < 0)
                {
                    return false;
                }

                scan.Next = enc.NextStart(input, at);
                at = enc.AlignStart(input, at, units);
                if (len - at < p.Need)
                {
                    return false;
                }

                from = at;
                if (Run<TUnit, TEncoding>(p, st, input, at, out to))
                {
                    return true;
                }

                if (st.Stop != MatchStop.None)
                {
                    return false;
                }
            }
        }

        if (p.ForwardSearch && p.Automata().Forward is { } forward)
        {
            return ForwardScan<TUnit, TEncoding>(p, st, input, start, forward, p.Automata().Skip, out from, out to);
        }

        return ScanStarts<TUnit, TEncoding>(p, st, input, start, len, out from, out to);
    }

    // The required literal, or the required alternation, lies between lo and
    // hi characters after the start. The reversed automaton marks the starts
    // that reach each occurrence; where it cannot decide, or the alternation has
    // extras its needles cannot place, every start in each occurrence's window is tried.
    private static bool SearchWindow<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int start, int lo, int hi,
        AlternationSearch? alternation, out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        var enc = default(TEncoding);
        int len = input.Length;
        bool units = p.Units;
        if (hi <= ReverseWindow && (alternation == null || !enc.HasAlternativeExtras(alternation)))
        {
            int decided = SearchReverse<TUnit, TEncoding>(p, st, input, start, lo, hi, alternation, out from, out to);
            if (decided >= 0)
            {
                return decided == 1;
            }
        }

        from = -1;
        to = -1;
        // Starts below the floor have all been tried.
        int floor = start;
        for (int next = start; ;)
        {
            int at = alternation == null
                ? enc.IndexOfRequired(input, next, p)
                : ExtraStart<TUnit, TEncoding>(st, input, next, enc.IndexOfAlternation(input, next, alternation), alternation);
            if (at < 0)
            {
                return false;
            }

            next = enc.NextStart(input, at);
            at = enc.AlignStart(input, at, units);
            int until = enc.WalkBack(input, at, lo, floor, units);
            if (until < 0)
            {
                continue;
            }

            int first = enc.WalkBack(input, at, hi, floor, units);
            if (ScanStarts<TUnit, TEncoding>(p, st, input, first < 0 ? floor : first, until, out from, out to))
            {
                return true;
            }

            if (st.Stop != MatchStop.None || len - until < p.Need)
            {
                return false;
            }

            floor = NextPosition<TUnit, TEncoding>(input, until, units);
        }
    }

    // Every match runs the leading loops up to an occurrence of the literal
    // (or the alternation) that follows them, so each occurrence gives the
    // starts from where the loops' runs begin up to itself. Without leading
    // assertions that depend on the start, the run's beginning stands for
    // every later start in it, and the occurrence itself for an empty run.
    private static bool SearchAfterLoop<TUnit, TEncoding>(
        Program p, MatchState st, ReadOnlySpan<TUnit> input, int start, out int from, out int to)
        where TUnit : unmanaged, IEquatable<TUnit>
        where TEncoding : struct, ITextEncoding<TUnit>
    {
        var enc = default(TEncoding);
        int len = input.Length;
        bool units = p.Units;
        AlternationSearch? alternation = p.AfterLoopAlternation;
        CharSet[] sets = p.AfterLoopSets;
        // A bounded loop keeps no run sets, and a start inside its reach is not covered by the run's
        // beginning when the start is tested by an assertion, so each one is tried.
        bool every = p.AfterLoopEveryStart || sets.Length == 0;
        from = -1;
        to = -1;
        int floor = start;
        for (int next = start; ;)
        {
            int at = alternation == null
                ? enc.IndexOfAfterLoop(input, next, p)
                : ExtraStart<TUnit, TEncoding>(st, input, next, enc.IndexOfAlternation(input, next, alternation), alternation);
            if (at < 0)
            {
                return false;
            }

            next = enc.NextStart(input, at);
            at = enc.AlignStart(input, at, units);

            // The runs are walked back from the occurrence, last set first, each as far as its
            // members reach (a bounded loop no further than its maximum), never below the floor.
            int e = at;
            for (int k = Math.Max(sets.Length, 1) - 1; k >= 0; k--)
            {
                CharSet set = sets.Length != 0 ? sets[k] : p.LoopSet!;
                for (int n = 0; e > floor && (p.AfterLoopMax < 0 || n < p.AfterLoopMax); n++)
                {
                    int c = enc.Unit(input, e - 1);
                    int w = 1;
                    if (c >= 0x80)
                    {
                        c = units ? enc.UnitBefore(input, e, out w) : enc.DecodeBefore(input, e, out w);
                    }

                    if (!set.Contains(c) || e - w < floor)
                    {
                        break;
                    }

                    e -= w;
                }
            }

            if (every)
            {
                if (ScanStarts<TUnit, TEncoding>(p, st, input, e, at, out from, out to))
                {
                    return true;
                }
            }
            else
            {
                // A leading word boundary holds inside a run of word characters only at its
                // beginning or at the occurrence, so those two stand for the rest.
                for (int s = e; ; s = at)
                {
                    if (len - s < p.Need)
                    {
                        return false;
                    }

                    from = s;
                    if (Run<TUnit, TEncoding>(p, st, input, s, out to))
                    {
                        return true;
                    }

                    if (st.Stop != MatchStop.None || s == at)
                    {
                        break;
                    }
                }
            }

            if (st.Stop != MatchStop.None || len - at < p.Need)
            {
                return false;
            }

            floor = NextPosition<TUnit, TEncoding>(input, at, units);
        }
    }
}
