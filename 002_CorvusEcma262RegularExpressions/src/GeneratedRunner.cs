using System;
using System.ComponentModel;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>The generated execution process attached to a compiled pattern.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public abstract class GeneratedRunner
{
    /// <summary>Runs one UTF-16 round at <paramref name="start"/>.</summary>
    public abstract bool Run(Program p, MatchState st, ReadOnlySpan<char> input, int start, out int end);

    /// <summary>Runs one UTF-8 round at <paramref name="start"/>.</summary>
    public abstract bool Run(Program p, MatchState st, ReadOnlySpan<byte> input, int start, out int end);

    /// <summary>
    /// Whether the process owns the whole search — prefilter, scan and round — so the matcher
    /// hands it the input instead of viewing one candidate per call.
    /// </summary>
    public virtual bool OwnsSearch => false;

    /// <summary>Owns the UTF-16 search; see <see cref="OwnsSearch"/>.</summary>
    public virtual bool Scan(Program p, MatchState st, ReadOnlySpan<char> input, ref CandidateScan scan, out int start, out int end)
    {
        end = -1;
        // Candidates are tried in turn until a round matches. A round that sets Stop ends the
        // search, so a timeout is not taken for "no match here".
        while (Matcher.NextStart<char, Utf16Encoding>(p, st, input, ref scan, out start))
        {
            if (this.Run(p, st, input, start, out end))
            {
                return true;
            }

            if (st.Stop != MatchStop.None)
            {
                return false;
            }
        }

        // When false is returned, end is -1 and start is whatever NextStart last reported.
        return false;
    }

    /// <summary>Owns the UTF-8 search; see <see cref="OwnsSearch"/>.</summary>
    public virtual bool Scan(Program p, MatchState st, ReadOnlySpan<byte> input, ref CandidateScan scan, out int start, out int end)
    {
        end = -1;
        // This is the same loop over byte candidates as the UTF-16 Scan.
        while (Matcher.NextStart<byte, Utf8Encoding>(p, st, input, ref scan, out start))
        {
            if (this.Run(p, st, input, start, out end))
            {
                return true;
            }

            if (st.Stop != MatchStop.None)
            {
                return false;
            }
        }

        return false;
    }
}
