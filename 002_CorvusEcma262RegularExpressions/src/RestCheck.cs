using System;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>The rest's own automaton, consulted at a candidate position: true where no match can start there. After a trial period the check is only made while it rejects often enough to pay for itself.</summary>
internal sealed class RestCheck
{
    const int Trials = 64;

    readonly AnchoredAutomaton dfa;
    int checks, rejects;                                   // the test answers for at most Trials times, then only where it earns its keep

    public RestCheck(AnchoredAutomaton dfa)
    {
        this.dfa = dfa;
    }

    internal void WriteTo(RegexImage.Writer w) => dfa.WriteTo(w);

    public bool RulesOut<TUnit, TEncoding>(ReadOnlySpan<TUnit> input, int q) where TUnit : unmanaged, IEquatable<TUnit> where TEncoding : struct, ITextEncoding<TUnit>
    {
        int checks = this.checks;
        // After Trials calls, the check stays on only if at least one call in eight rejected;
        // below that it answers false and costs nothing.
        if (checks >= Trials && rejects * 8 < Trials) return false;
        bool rejected = dfa.MatchesAt<TUnit, TEncoding>(input, q) == 0;
        // The counters are frozen after the trial, so that verdict never changes for this
        // instance.
        if (checks < Trials)
        {
            this.checks = checks + 1;
            if (rejected) rejects++;
        }
        return rejected;
    }
}
