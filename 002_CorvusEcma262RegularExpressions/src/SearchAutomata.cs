using System;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>The program's automata for the forward search, each built only where the program allows it: the anchored run for group-free patterns, the forward run and the skip for forward searches, the reverse run over the window's prefixes, and the rest's check.</summary>
internal sealed class SearchAutomata
{
    private SearchAutomata(
        AnchoredAutomaton? anchored, AnchoredAutomaton? forward, Skip? skip,
        ReverseAutomaton? reverse, RestCheck? rest)
    {
        Anchored = anchored;
        Forward = forward;
        Skip = skip;
        Reverse = reverse;
        Rest = rest;
    }

    internal void WriteTo(RegexImage.Writer w)
    {
        w.Bool(Anchored != null); Anchored?.WriteTo(w);
        w.Bool(Forward != null); Forward?.WriteTo(w);
        w.Bool(Skip != null); Skip?.WriteTo(w);
        w.Bool(Reverse != null); Reverse?.WriteTo(w);
        w.Bool(Rest != null); Rest?.WriteTo(w);
    }

    internal static SearchAutomata? ReadFrom(ref RegexImage.Reader r)
    {
        // The anchored and rest automata are read without start-like flags, and only the forward
        // one is read with them, matching how each was built.
        var anchored = r.Bool() ? AnchoredAutomaton.ReadFrom(ref r, forward: false) : null;
        var forward = r.Bool() ? AnchoredAutomaton.ReadFrom(ref r, forward: true) : null;
        var skip = r.Bool() ? Skip.ReadFrom(ref r) : null;
        var reverse = r.Bool() ? ReverseAutomaton.ReadFrom(ref r) : null;
        var restDfa = r.Bool() ? AnchoredAutomaton.ReadFrom(ref r, forward: false) : null;
        // A fresh RestCheck starts its trial counts over, since they are never written out.
        RestCheck? rest = restDfa != null ? new RestCheck(restDfa) : null;
        // Any read failure discards all five automata together rather than keeping a partial set.
        return r.Ok ? new SearchAutomata(anchored, forward, skip, reverse, rest) : null;
    }

    public AnchoredAutomaton? Anchored { get; }
    public AnchoredAutomaton? Forward { get; }
    public Skip? Skip { get; }
    public ReverseAutomaton? Reverse { get; }
    public RestCheck? Rest { get; }

    /// <summary>While set, <see cref="Build"/> gives no automata on this thread.</summary>
    [ThreadStatic]
    internal static bool Off;

    public static SearchAutomata Build(Program p)
    {
        var root = p.AutomatonRoot;
        // With no root or Off set, every automaton is null and the search has to work without
        // them.
        if (root == null || Off) return new SearchAutomata(null, null, null, null, null);
        // The anchored run is built only for patterns without groups.
        var anchored = p.Groups == 0 ? Adfa.Build(root) : null;
        var forward = p.ForwardSearch ? Adfa.BuildForward(root) : null;
        var skip = p.ForwardSearch ? Adfa.SkipWindow(root) : null;
        var reverse = p.WindowPrefixes is { } nodes ? Adfa.Reverse(nodes) : null;
        // Adfa.Build may give null, and then there is no rest check either.
        var rest = p.WindowRest is { } r && Adfa.Build(r) is { } dfa ? new RestCheck(dfa) : null;
        return new SearchAutomata(anchored, forward, skip, reverse, rest);
    }
}
