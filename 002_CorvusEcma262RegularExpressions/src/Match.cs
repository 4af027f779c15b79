using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Represents a sequence of capture substrings.
/// </summary>
public sealed class CaptureCollection : IReadOnlyList<Capture>
{
    private readonly Group group;

    internal CaptureCollection(Group group) { this.group = group; }

    /// <summary>Gets the number of captures.</summary>
    public int Count => group.Success ? 1 : 0;

    /// <summary>Gets the capture at the given index.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The index is out of range.</exception>
    public Capture this[int index]
    {
        get
        {
            // A group holds at most one capture, its last one, so only index zero is valid and
            // only when the group succeeded.
            if (index != 0 || !group.Success)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return group;
        }
    }

    /// <summary>Returns an enumerator over the captures.</summary>
    public IEnumerator<Capture> GetEnumerator()
    {
        if (group.Success)
        {
            yield return group;
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Represents the results from a single capturing group.</summary>
public class Group : Capture
{
    private CaptureCollection? captures;

    internal Group(string text, int index, int length, string? name) : base(text, index, length)
    {
        // A negative start index marks a group that did not take part in the match.
        Success = index >= 0;
        Name = name;
    }

    /// <summary>Gets a value that indicates whether the match was successful.</summary>
    public bool Success { get; }

    /// <summary>Gets the name of the group, or null if unnamed.</summary>
    public string? Name { get; }

    /// <summary>Gets all the captures matched by the group.</summary>
    public CaptureCollection Captures => captures ??= new CaptureCollection(this);
}

/// <summary>Represents a sequence of capturing groups.</summary>
public sealed class GroupCollection : IReadOnlyList<Group>
{
    private readonly Group[] groups;
    private readonly List<KeyValuePair<string, int[]>> names;

    internal GroupCollection(Group[] groups, List<KeyValuePair<string, int[]>> names)
    {
        this.groups = groups;
        this.names = names;
    }

    /// <summary>Gets the number of groups, including group zero.</summary>
    public int Count => groups.Length;

    /// <summary>Gets the group at the given index.</summary>
    public Group this[int index] => groups[index];

    /// <summary>Gets the named group; a missing name yields a group that did not participate.</summary>
    public Group this[string name]
    {
        get
        {
            // An unknown name never throws; it yields a failed group over the same input so that
            // callers can test Success.
            return TryGetValue(name, out Group? group)
                ? group!
                : new Group(groups[0].Text, -1, 0, name);
        }
    }

    /// <summary>Determines whether the collection contains a group with the given name.</summary>
    public bool ContainsKey(string name) => TryGetValue(name, out _);

    /// <summary>Tries to get the group with the given name or decimal index.</summary>
    /// <param name="name">The group name or decimal index.</param>
    /// <param name="group">The group, which over duplicate names is a participating one.</param>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
    public bool TryGetValue(string name, out Group? group)
    {
        if (name is null)
        {
            throw new ArgumentNullException(nameof(name));
        }

        // Names are checked before decimal parsing, so a group named "1" shadows numeric index 1.
        foreach (KeyValuePair<string, int[]> info in names)
        {
            if (info.Key != name)
            {
                continue;
            }

            // Remembers the first group bearing the name so that, when none of the duplicates took
            // part, a non-participating group is still returned and the call succeeds.
            Group placeholder = null!;
            foreach (int index in info.Value)
            {
                Group candidate = groups[index];
                placeholder ??= candidate;
                if (candidate.Success)
                {
                    group = candidate;
                    return true;
                }
            }

            group = placeholder;
            return true;
        }

        // NumberStyles.None rejects signs, spaces and separators, so only plain digit strings such
        // as "2" are treated as indexes.
        if (int.TryParse(
                name,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int number) &&
            number >= 0 &&
            number < groups.Length)
        {
            group = groups[number];
            return true;
        }

        group = null;
        return false;
    }

    /// <summary>Returns an enumerator over the groups.</summary>
    public IEnumerator<Group> GetEnumerator() =>
        ((IEnumerable<Group>)groups).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Represents the result of a single regular expression match.</summary>
public sealed class Match : Group
{
    /// <summary>
    /// Its regex is null and its start is -1, so Success is false and NextMatch returns Empty
    /// again.
    /// </summary>
    private static readonly Match EmptyMatch = new(
        null!,
        string.Empty,
        new[] { -1, -1 },
        [],
        0);

    private readonly Regex regex;
    /// <summary>
    /// The position where the following search begins, as supplied by the engine; after an empty
    /// match it can lie beyond the match's end.
    /// </summary>
    private readonly int next;
    private GroupCollection? groups;
    private Group[]? groupArray;

    // Flat (start, end) pairs over all capturing groups.
    private readonly int[] captures;

    private readonly List<KeyValuePair<string, int[]>> names;

    internal Match(
        Regex regex,
        string text,
        int[] captures,
        List<KeyValuePair<string, int[]>> names,
        int next) : base(text, captures[0], captures[1] - captures[0], "0")
    {
        this.regex = regex;
        this.captures = captures;
        this.names = names;
        this.next = next;
    }

    /// <summary>Gets the empty match.</summary>
    public static Match Empty => EmptyMatch;

    /// <summary>Gets the groups matched by the regular expression.</summary>
    public GroupCollection Groups => groups ??= new GroupCollection(GroupArray(), names);

    /// <summary>Returns a new match found at the position where the previous one ended.</summary>
    public Match NextMatch()
    {
        // Stops at a failed match or when the next start lies past the input; a value equal to
        // Text.Length is still tried so an empty match at the end can be found.
        if (regex is null || !Success || next > Text.Length)
        {
            return Empty;
        }

        return regex.MatchAt(Text, next);
    }

    /// <summary>Returns the replacement string after substituting the text matched by this match.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="replacement"/> is null.</exception>
    /// <exception cref="System.NotSupportedException">This is the empty match.</exception>
    public string Result(string replacement)
    {
        if (replacement is null)
        {
            throw new ArgumentNullException(nameof(replacement));
        }

        // The empty match holds no text to substitute from.
        if (!Success)
        {
            throw new System.NotSupportedException("The empty match has no result.");
        }

        var sb = new StringBuilder();
        AppendResult(sb, replacement);
        return sb.ToString();
    }

    internal int[] Slots => captures;

    internal void AppendResult(StringBuilder sb, string replacement)
    {
        string source = Text;
        // Captures hold (start, end) pairs with group zero first, so twelve ints mean five groups
        // besides the whole match.
        int groupCount = captures.Length / 2 - 1;

        int i = 0;
        while (i < replacement.Length)
        {
            char c = replacement[i];
            // A trailing lone '$' is copied as is.
            if (c != '$' || i + 1 >= replacement.Length)
            {
                sb.Append(c);
                i++;
                continue;
            }

            char d = replacement[i + 1];
            switch (d)
            {
                case '$':
                    sb.Append('$');
                    i += 2;
                    continue;
                case '&':
                    sb.Append(source, Index, Length);
                    i += 2;
                    continue;
                case '`':
                    sb.Append(source, 0, Index);
                    i += 2;
                    continue;
                case '\'':
                    // The text after the match begins at Index + Length and runs to the end of the
                    // input.
                    sb.Append(source, Index + Length, source.Length - Index - Length);
                    i += 2;
                    continue;
                case '<':
                    // Named references are recognised only when the pattern declares names;
                    // otherwise "$<" is kept literally.
                    if (names.Count > 0)
                    {
                        int close = replacement.IndexOf('>', i + 2);
                        // With no closing '>', the "$<" falls through and is emitted literally.
                        if (close >= 0)
                        {
                            string name = replacement.Substring(i + 2, close - i - 2);
                            foreach (KeyValuePair<string, int[]> info in names)
                            {
                                if (info.Key != name)
                                {
                                    continue;
                                }

                                // The first participating duplicate supplies the text.
                                foreach (int index in info.Value)
                                {
                                    if (captures[2 * index] >= 0)
                                    {
                                        sb.Append(
                                            source,
                                            captures[2 * index],
                                            captures[2 * index + 1] - captures[2 * index]);
                                        break;
                                    }
                                }

                                break;
                            }

                            // An unknown name or a name whose groups all failed still consumes the
                            // whole "$<name>" and yields empty text.
                            i = close + 1;
                            continue;
                        }
                    }

                    break;
                default:
                    // "$0" never matches a group because n must be at least 1, so it falls through
                    // and stays literal text; a reference to a group number past groupCount does
                    // the same.
                    if (d >= '0' && d <= '9')
                    {
                        int atIndex = i;
                        int digits = 1;
                        int n = d - '0';

                        // Two-slot lookahead, taken when that group exists.
                        if (i + 2 < replacement.Length &&
                            replacement[i + 2] >= '0' &&
                            replacement[i + 2] <= '9')
                        {
                            int two = n * 10 + (replacement[i + 2] - '0');
                            // A two-digit reference wins only when that group exists; with three
                            // groups, "$12" is group 1 followed by a literal "2", while with
                            // twelve groups it is group 12.
                            if (two >= 1 && two <= groupCount)
                            {
                                digits = 2;
                                n = two;
                            }
                        }

                        if (n >= 1 && n <= groupCount)
                        {
                            // A group that did not participate stores a negative start and
                            // contributes nothing, yet its reference is still consumed.
                            if (captures[2 * n] >= 0)
                            {
                                sb.Append(source, captures[2 * n], captures[2 * n + 1] - captures[2 * n]);
                            }

                            // Resumes after the '$' and the one or two digits taken, so "$1x"
                            // continues at 'x'.
                            i = atIndex + 1 + digits;
                            continue;
                        }
                    }

                    break;
            }

            // Anything else is literal.
            sb.Append('$');
            i++;
        }
    }

    /// <summary>
    /// Builds and caches every group once; group zero is this match itself.
    /// </summary>
    private Group[] GroupArray()
    {
        if (groupArray is not null)
        {
            return groupArray;
        }

        int count = captures.Length / 2;
        var result = new Group[count];
        result[0] = this;

        for (int i = 1; i < count; i++)
        {
            // A group that has no name falls back to its decimal number; for duplicates, the first
            // entry in names that lists the index supplies the name.
            string groupName = i.ToString(CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, int[]> info in names)
            {
                if (System.Array.IndexOf(info.Value, i) >= 0)
                {
                    groupName = info.Key;
                    break;
                }
            }

            int start = captures[2 * i];
            // A failed group gets length 0 so that its length does not come from the -1 markers.
            result[i] = new Group(Text, start, start < 0 ? 0 : captures[2 * i + 1] - start, groupName);
        }

        groupArray = result;
        return result;
    }
}

/// <summary>Represents the set of successful matches found by iterative application of a regular
/// expression pattern to an input string.</summary>
public sealed class MatchCollection : IReadOnlyList<Match>
{
    private readonly List<Match> matches = new();
    private Match last;
    private bool done;

    /// <summary>
    /// A failed first match leaves the collection empty and marks it finished, so no further
    /// searching takes place.
    /// </summary>
    internal MatchCollection(Match first)
    {
        last = first;
        if (first.Success)
        {
            matches.Add(first);
        }
        else
        {
            done = true;
        }
    }

    /// <summary>Gets the number of matches, scanning to the end if necessary.</summary>
    public int Count
    {
        get
        {
            FindAll();
            return matches.Count;
        }
    }

    /// <summary>Gets the match at the given index, scanning ahead as required.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The index is negative or past the present matches.</exception>
    public Match this[int index]
    {
        get
        {
            // Matches are found lazily, only as far as the requested index; a negative index skips
            // the search and throws below.
            while (matches.Count <= index && FindNext())
            {
            }

            if (index < 0 || index >= matches.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return matches[index];
        }
    }

    /// <summary>Returns an enumerator over the matches.</summary>
    public IEnumerator<Match> GetEnumerator()
    {
        for (int i = 0; ; i++)
        {
            // Pulls one more match whenever the enumerator reaches the end of those found so far.
            if (matches.Count <= i && !FindNext())
            {
                break;
            }

            // Guards against the list not growing even when FindNext reports success.
            if (i >= matches.Count)
            {
                break;
            }

            yield return matches[i];
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private void FindAll()
    {
        while (FindNext())
        {
        }
    }

    private bool FindNext()
    {
        if (done)
        {
            return false;
        }

        // Each search continues from the previous match, so results arrive in input order and are
        // cached for reuse.
        Match next = last.NextMatch();
        if (!next.Success)
        {
            done = true;
            return false;
        }

        matches.Add(next);
        last = next;
        return true;
    }
}
