/*
 * Turns a regular expression pattern and its settings into a versioned binary image, and reads
 * such an image back into runnable parts only after every check passes. Writers compile the
 * pattern and encode each part into its own payload with the shared variable-length Writer. Format
 * 2 wraps the tagged payloads in an envelope of magic, format, revision, settings, length and
 * checksum. Format 1 writes the same payloads back to back behind a fingerprint. TryRead walks the
 * same envelope with a sticky-failure Reader, then decodes each program through ReadProgram, which
 * rejects unknown opcodes, malformed character sets and out-of-range cross-references before any
 * Program is built.
 */
namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// The persistence contract: encoding, revisioning, checksums and fail-closed
/// reading of compiled regular expression images. Format 2 is one
/// self-describing required/optional section stream wrapped once in a
/// checksum. Format 1 is the older fixed layout, read only when it carries a
/// pinned fingerprint. A reader rejects on the <i>first</i> of magic, format,
/// revision, settings, checksum or structure, refusing rather than guessing,
/// and a writer stamps the compiler's current revision.
/// </summary>
internal static class RegexImage
{
    /// <summary>
    /// The format byte Write stamps; TryRead accepts any format from MinimumFormat up to this
    /// value.
    /// </summary>
    internal const byte FormatVersion = 2;
    /// <summary>
    /// The lowest format TryRead accepts, and the format byte WriteFormat1 stamps.
    /// </summary>
    internal const byte MinimumFormat = 1;
    /// <summary>
    /// The revision the short Write overload stamps into every format-2 image.
    /// </summary>
    internal const int CompilerRevision = 1;
    /// <summary>
    /// Images whose revision is below this are refused with Ignored.Revision; a format-1 image with
    /// a pinned fingerprint is given exactly this revision.
    /// </summary>
    internal const int MinimumTrustedRevision = 1;

    /// <summary>
    /// Format-2 section tags. TryRead treats any tag outside 1..4 as unknown and uses each tag as a
    /// bit position in its duplicate-detection mask, so tags must stay small and distinct.
    /// </summary>
    internal const int SectionNames = 1;
    internal const int SectionBounds = 2;
    internal const int SectionCaptures = 3;
    internal const int SectionDfa = 4;

    /// <summary>
    /// Why TryRead refused an image; None means it was accepted. Each rejection path sets exactly
    /// one of these.
    /// </summary>
    internal enum Ignored
    {
        None,
        Format,
        Revision,
        Settings,
        UnknownSection,
        MissingSection,
        UnknownOpcode,
        Damaged,
    }

    /// <summary>
    /// The three leading bytes every image starts with; TryRead and RevisionOf check them before
    /// anything else.
    /// </summary>
    private const byte Magic0 = (byte)'C', Magic1 = (byte)'R', Magic2 = (byte)'I';

    /// <summary>
    /// Kind tags written ahead of an alternation search, so ReadAlternation knows which layout
    /// follows; any other value fails the read.
    /// </summary>
    private const int NoAlternation = 0;
    private const int LiteralAlternation = 1;
    private const int FormsAlternation = 2;

    /// <summary>
    /// The parse/compile prefix every writer starts from, run on a deep stack:
    /// the parser, the parsed tree, and the program compiled from it.
    /// </summary>
    internal static (EcmaRegexParser Parser, EcmaRegexNode Root, Program Program) Compile(string pattern, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
    {
        // Either Unicode or UnicodeSets switches the parser and compiler into Unicode mode.
        bool unicode = (flags & (RegexFlags.Unicode | RegexFlags.UnicodeSets)) != 0;
        return DeepStack.Run(pattern, (flags & RegexFlags.UnicodeSets) != 0, () =>
        {
            var parser = new EcmaRegexParser(pattern.AsSpan(), unicode,
                ignoreCase: (flags & RegexFlags.IgnoreCase) != 0,
                multiline: (flags & RegexFlags.Multiline) != 0,
                dotAll: (flags & RegexFlags.DotAll) != 0,
                work: null,
                unicodeSets: (flags & RegexFlags.UnicodeSets) != 0,
                edition: edition, unicodeVersion: unicodeVersion);
            EcmaRegexNode root = parser.Parse();
            // The final argument false yields the program Sections stores as the bounds section;
            // Sections compiles the same tree again with true for the captures section.
            Program program = Compiler.Compile(root, unicode, parser.GroupCount, false);
            return (parser, root, program);
        });
    }

    /// <summary>
    /// Serialise a compiled pattern's transferable parts at the current
    /// compiler revision: the names, bounds and captures sections, and the
    /// DFA section when the pattern has one, wrapped in the checksum once.
    /// </summary>
    internal static byte[] Write(string pattern, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion) =>
        Write(pattern, flags, edition, unicodeVersion, CompilerRevision, []);

    /// <summary>
    /// Serialise with a stamped revision and opaque extra sections appended
    /// after the known ones, so an image can carry sections this build does
    /// not know.
    /// </summary>
    internal static byte[] Write(string pattern, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion,
        int revision, (int Tag, bool Required, byte[] Payload)[] extra)
    {
        // Each section is written as tag, required flag and length-prefixed payload, so a reader
        // can skip one it does not know without decoding it.
        var sections = new Writer();
        foreach (var (tag, required, payload) in Sections(pattern, flags, edition, unicodeVersion))
        {
            Section(sections, tag, required, payload);
        }
        // Extra sections follow the known ones in the order given; tags and required flags are
        // written as passed, without checks.
        foreach (var (tag, required, payload) in extra)
        {
            Section(sections, tag, required, payload);
        }

        // The envelope order here, magic, format, revision, settings, then body, is the exact
        // order TryRead and RevisionOf read it in.
        var s = new Writer();
        s.Byte(Magic0); s.Byte(Magic1); s.Byte(Magic2); s.Byte(FormatVersion);
        // Passing a revision below MinimumTrustedRevision produces an image TryRead refuses with
        // Ignored.Revision.
        s.Int(revision);
        Settings(s, flags, edition, unicodeVersion);
        Body(s, sections.ToArray());
        return s.ToArray();

        static void Section(Writer w, int tag, bool required, byte[] payload)
        {
            w.Int(tag);
            w.Bool(required);
            w.Bytes(payload);
        }
    }

    /// <summary>
    /// Serialise in format-1 layout: the section payloads back to back
    /// without tags, the DFA behind a presence flag, and the fingerprint in
    /// place of a revision stamp.
    /// </summary>
    internal static byte[] WriteFormat1(string pattern, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion, string fingerprint)
    {
        // The format-1 body is the section payloads concatenated without tags or lengths, so the
        // reader must know their order: names, bounds, captures, then the DFA flag.
        var body = new Writer();
        bool hasDfa = false;
        foreach (var (tag, _, payload) in Sections(pattern, flags, edition, unicodeVersion))
        {
            // The DFA payload is last in the list Sections returns, so writing the true flag just
            // before it puts the flag after captures, where TryRead expects it.
            if (tag == SectionDfa)
            {
                body.Bool(true);
                hasDfa = true;
            }
            body.Raw(payload);
        }
        // Without a DFA the flag still has to be written, as false, so the body ends where the
        // format-1 reader expects.
        if (!hasDfa)
        {
            body.Bool(false);
        }

        var s = new Writer();
        s.Byte(Magic0); s.Byte(Magic1); s.Byte(Magic2); s.Byte(MinimumFormat);
        // A fingerprint string stands where format 2 has the revision integer; TryRead only
        // accepts values found in Format1Fingerprints.
        s.String(fingerprint);
        Settings(s, flags, edition, unicodeVersion);
        Body(s, body.ToArray());
        return s.ToArray();
    }

    /// <summary>
    /// The decoded parts of an accepted image. TryRead builds one only after the whole body has
    /// been read and checked, so every field holds values that came through those checks.
    /// </summary>
    internal readonly struct Parts
    {
        public Parts(Program bounds, Program captures, Dfa? dfa, bool linear, int groupCount, List<KeyValuePair<string, int[]>> groupNames, int revision)
        {
            Revision = revision;
            Bounds = bounds;
            Captures = captures;
            Dfa = dfa;
            Linear = linear;
            GroupCount = groupCount;
            GroupNames = groupNames;
        }

        public int Revision { get; }

        public Program Bounds { get; }

        public Program Captures { get; }

        public Dfa? Dfa { get; }

        public bool Linear { get; }

        public int GroupCount { get; }

        public List<KeyValuePair<string, int[]>> GroupNames { get; }
    }

    /// <summary>
    /// Reads an image, reporting the <see cref="Ignored"/> reason when it is
    /// rejected: the first failing condition decides, and no parts are handed
    /// out before the whole body checks out — in format 1 (fingerprint list)
    /// or format 2 (format-version window, revision, settings) alike.
    /// </summary>
    /// <param name="image">The serialised image bytes to read.</param>
    /// <param name="flags">The compiler settings the loader expects.</param>
    /// <param name="edition">The conformance edition the loader expects.</param>
    /// <param name="resolvedUnicodeVersion">The concrete Unicode table version expected.</param>
    /// <param name="parts">The decoded parts when the image is accepted; otherwise an empty value.</param>
    /// <param name="ignored">The reason an image was rejected; <see cref="Ignored.None"/> when accepted.</param>
    /// <returns><see langword="true"/> when the image passes every structural, revision, and settings check.</returns>
    internal static bool TryRead(ReadOnlySpan<byte> image, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion resolvedUnicodeVersion, out Parts parts, out Ignored ignored)
    {
        // Set first so every early return hands out the empty default instead of partial parts.
        parts = default;

        var r = new Reader(image);
        // A truncated image reads as zero bytes with the reader failed, so a too-short input also
        // fails the magic test and is reported as Damaged.
        if (r.Byte() != Magic0 || r.Byte() != Magic1 || r.Byte() != Magic2)
        {
            ignored = Ignored.Damaged;
            return false;
        }

        // The Ok check catches an image that ends right after the magic, which would otherwise
        // read as format 0 and be reported as a format problem.
        byte format = r.Byte();
        if (!r.Ok || format is < MinimumFormat or > FormatVersion)
        {
            ignored = Ignored.Format;
            return false;
        }

        // Format 2 stamps a compiler revision; a format-1 image has none and
        // counts as revision 1 only when its fingerprint is a pinned one.
        int revision = format == 1
            ? Array.IndexOf(Format1Fingerprints, r.String()) >= 0 ? MinimumTrustedRevision : -1
            : r.Int();
        // Covers a truncated fingerprint or revision; it precedes the revision test so damage is
        // not reported as an old revision.
        if (!r.Ok)
        {
            ignored = Ignored.Damaged;
            return false;
        }

        // An unpinned format-1 fingerprint maps to -1 and is refused here along with any stamped
        // revision below the minimum.
        if (revision < MinimumTrustedRevision)
        {
            ignored = Ignored.Revision;
            return false;
        }

        // The three settings are compared in the order Settings writes them; the short-circuit
        // stops at the first mismatch, so later fields may stay unread.
        if (r.Int() != (int)flags || r.Int() != (int)edition || r.Int() != (int)resolvedUnicodeVersion)
        {
            // A failed read returns zero, which can itself mismatch, so the reader state separates
            // truncation from a real settings difference.
            ignored = r.Ok ? Ignored.Settings : Ignored.Damaged;
            return false;
        }

        // The length must equal everything left, so trailing bytes after the body are rejected
        // along with short bodies.
        int bodyLength = r.Int();
        ulong checksum = r.ULong();
        var body = r.Rest();
        // The checksum covers the whole body, so any flipped body byte is caught here before
        // section decoding begins.
        if (!r.Ok || bodyLength != body.Length || Checksum(body) != checksum)
        {
            ignored = Ignored.Damaged;
            return false;
        }

        // A fresh reader over only the verified body, so section lengths are checked against the
        // body and not the whole image.
        var b = new Reader(body);
        bool unknownOpcode = false;
        Program? bounds = null, captures = null;
        Dfa? dfa = null;
        bool linear = false;
        int groups = -1;
        List<KeyValuePair<string, int[]>>? groupNames = null;

        // Format 1 has no tags: payloads are read in the fixed order WriteFormat1 wrote them,
        // followed by the DFA presence flag.
        if (format == 1)
        {
            ReadNames(ref b, out linear, out groups, out groupNames);
            bounds = ReadProgram(ref b, ref unknownOpcode);
            captures = ReadProgram(ref b, ref unknownOpcode);
            // A presence byte other than 0 or 1 fails the reader through Bool, and the Ok check
            // below reports it as Damaged.
            dfa = b.Bool() ? Dfa.ReadFrom(ref b) : null;
            // Tested before the damage check so an unknown instruction is reported as
            // UnknownOpcode even though it also failed the reader.
            if (unknownOpcode) { ignored = Ignored.UnknownOpcode; return false; }
            // AtEnd rejects bytes left over after the last part; groups below zero means the names
            // part never produced a count.
            if (!b.Ok || !b.AtEnd || bounds is null || captures is null || groups < 0) { ignored = Ignored.Damaged; return false; }
        }
        else
        {
            // Sections are self-describing: unknown *required* sections refuse
            // (loading behind would claim semantics the section carried),
            // unknown *optional* sections are skipped, and the names, bounds
            // and captures sections must all be present.
            int present = 0;
            // Each iteration consumes one complete section; the loop ends cleanly only when the
            // body is used up exactly.
            while (b.Ok && !b.AtEnd)
            {
                int tag = b.Int();
                bool required = b.Bool();
                var payload = b.Payload();
                // A lying section length fails the outer reader; leaving the loop lets the check
                // after it report Damaged.
                if (!b.Ok)
                {
                    break;
                }
                // Tags 1..4 are the known sections; for example tag 9 marked required refuses the
                // image, while tag 9 marked optional is dropped and reading goes on.
                if (tag is < SectionNames or > SectionDfa)
                {
                    if (required) { ignored = Ignored.UnknownSection; return false; }
                    continue; // forward compatibility: skip, do not retain
                }
                // The present mask uses bit 1 << tag, so a second names section (tag 1, bit 2) is
                // caught when the bit is already set, and is treated as damage.
                if ((present & (1 << tag)) != 0) { ignored = Ignored.Damaged; return false; }
                present |= 1 << tag;
                // Each payload gets its own reader, so a part that reads short or long is caught
                // by AtEnd and cannot spill into the next section.
                var s = new Reader(payload);
                switch (tag)
                {
                    case SectionNames:   ReadNames(ref s, out linear, out groups, out groupNames); break;
                    // ReadProgram returns null on failure without always failing this reader, so
                    // failing it here makes the check below report Damaged.
                    case SectionBounds:  bounds = ReadProgram(ref s, ref unknownOpcode); if (bounds is null) s.Fail(); break;
                    case SectionCaptures: captures = ReadProgram(ref s, ref unknownOpcode); if (captures is null) s.Fail(); break;
                    default:             dfa = Dfa.ReadFrom(ref s); if (dfa is null) s.Fail(); break;
                }
                // Checked before Damaged so an unknown instruction is reported as UnknownOpcode,
                // matching the format-1 path.
                if (unknownOpcode) { ignored = Ignored.UnknownOpcode; return false; }
                if (!s.Ok || !s.AtEnd) { ignored = Ignored.Damaged; return false; }
            }
            // Reached when a section header or payload length broke the body reader mid-loop.
            if (!b.Ok) { ignored = Ignored.Damaged; return false; }
            // Names, bounds and captures are mandatory; the DFA alone may be absent, so a missing
            // DFA section is not an error.
            if (bounds is null || captures is null || groups < 0) { ignored = Ignored.MissingSection; return false; }
        }

        // groupNames is non-null here because a groups count of zero or more means ReadNames ran
        // and assigned it.
        parts = new Parts(bounds, captures, dfa, linear, groups, groupNames!, revision);
        ignored = Ignored.None;
        return true;
    }

    /// <summary>
    /// The compiler revision an image's envelope encodes — format byte plus
    /// the revision stamp, without decoding the body — or <c>-1</c> when the
    /// bytes are not a readable image of any format. A format-1 image has no
    /// stamp and reports through its pinned fingerprint.
    /// </summary>
    internal static int RevisionOf(ReadOnlySpan<byte> image)
    {
        // Reads only the envelope up to the revision; the body and its checksum are not checked,
        // so a damaged body still reports its stamped revision.
        var r = new Reader(image);
        if (r.Byte() != Magic0 || r.Byte() != Magic1 || r.Byte() != Magic2)
        {
            return -1;
        }
        byte format = r.Byte();
        // Format 2 reads its stamped integer; format 1 maps a pinned fingerprint to the minimum
        // trusted revision; formats 0 and above FormatVersion give -1 without reading further.
        int revision = format == 1
            ? Array.IndexOf(Format1Fingerprints, r.String()) >= 0 ? MinimumTrustedRevision : -1
            : format is > MinimumFormat and <= FormatVersion ? r.Int() : -1;
        // A truncated fingerprint or revision leaves the reader failed, so a partial read reports
        // -1 rather than a decoded value.
        return r.Ok ? revision : -1;
    }

    // ---- sections (format 2) ----

    private static List<(int Tag, bool Required, byte[] Payload)> Sections(string pattern, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
    {
        // The same Unicode test Compile makes, needed again for the second, captures compile
        // below.
        bool unicode = (flags & (RegexFlags.Unicode | RegexFlags.UnicodeSets)) != 0;
        var (parser, root, bounds) = Compile(pattern, flags, edition, unicodeVersion);
        // Only a pattern without backreferences counts as linear, and only then is a DFA built and
        // stored.
        bool linear = !parser.HasBackreferences;
        Dfa? dfa = linear ? DeepStack.Run(pattern, (flags & RegexFlags.UnicodeSets) != 0, () => Dfa.Build(root)) : null;
        // The captures program comes from the same parsed tree, compiled with the final argument
        // true; Compile already produced the bounds variant with false.
        Program captures = DeepStack.Run(pattern, (flags & RegexFlags.UnicodeSets) != 0, () =>
            Compiler.Compile(root, unicode, parser.GroupCount, true));
        // Each program's search automata are derived here and written into the same section as the
        // program, after its fields.
        SearchAutomata bnd = bounds.Automata(), cap = captures.Automata();

        // The names payload: linear flag, group count, then each name with its group-number array;
        // ReadNames reads it back field for field.
        var names = new Writer();
        names.Bool(linear);
        names.Int(parser.GroupCount);
        names.Int(parser.GroupNames.Count);
        foreach (var kv in parser.GroupNames)
        {
            names.String(kv.Key);
            names.Ints(kv.Value);
        }
        var bnds = new Writer();
        WriteProgram(bnds, bounds, bnd);
        var caps = new Writer();
        WriteProgram(caps, captures, cap);

        // The known sections are always marked required, so a reader that does not know one of
        // them refuses the image rather than skipping it.
        var sections = new List<(int Tag, bool Required, byte[] Payload)>(3 + (dfa is null ? 0 : 1))
        {
            (SectionNames, true, names.ToArray()),
            (SectionBounds, true, bnds.ToArray()),
            (SectionCaptures, true, caps.ToArray()),
        };
        if (dfa is not null)
        {
            var w = new Writer();
            dfa.WriteTo(w);
            sections.Add((SectionDfa, true, w.ToArray()));
        }
        return sections;
    }

    /// <summary>
    /// The parts an image transfers — the group names, the bounds and
    /// captures programs with their automata, and the optional DFA — as one
    /// byte stream, so two sets of parts can be compared byte-for-byte. Not a
    /// persistence format.
    /// </summary>
    internal static byte[] Canonical(in Parts parts)
    {
        // The byte order here, names fields, bounds, captures, DFA flag and DFA, matches the body
        // that WriteFormat1 produces.
        var w = new Writer();
        w.Bool(parts.Linear);
        w.Int(parts.GroupCount);
        w.Int(parts.GroupNames.Count);
        foreach (var kv in parts.GroupNames)
        {
            w.String(kv.Key);
            w.Ints(kv.Value);
        }
        // Automata are re-derived from each program instead of taken from a stored copy, so two
        // parts compare equal only if their programs derive the same automata.
        WriteProgram(w, parts.Bounds, parts.Bounds.Automata());
        WriteProgram(w, parts.Captures, parts.Captures.Automata());
        // The presence flag keeps a part with no DFA distinct from one whose DFA writes nothing.
        w.Bool(parts.Dfa is not null);
        parts.Dfa?.WriteTo(w);
        return w.ToArray();
    }

    /// <summary>
    /// Written in the order TryRead compares them: flags, edition, then the resolved Unicode
    /// version.
    /// </summary>
    private static void Settings(Writer w, RegexFlags flags, RegexEdition edition, RegexUnicodeVersion unicodeVersion)
    {
        w.Int((int)flags);
        w.Int((int)edition);
        // The resolved version is stored, so a loader must pass an already resolved version to
        // TryRead for the comparison to match.
        w.Int((int)UnicodeTables.Resolve(unicodeVersion));
    }

    /// <summary>
    /// The length and checksum precede the bytes so a reader can verify the whole body before
    /// decoding any of it.
    /// </summary>
    private static void Body(Writer w, byte[] body)
    {
        w.Int(body.Length);
        w.ULong(Checksum(body));
        w.Raw(body);
    }

    /// <summary>
    /// Runs on a failed reader without throwing: counts come back as zero, so the result is just
    /// empty or partial and the caller's Ok check rejects it.
    /// </summary>
    private static void ReadNames(ref Reader r, out bool linear, out int groupCount, out List<KeyValuePair<string, int[]>> groupNames)
    {
        linear = r.Bool();
        groupCount = r.Int();
        int nameCount = r.Count();
        // Capacity comes from the count only when it was valid, so a bad count cannot size the
        // list.
        groupNames = new List<KeyValuePair<string, int[]>>(r.Ok ? nameCount : 0);
        for (int i = 0; i < nameCount && r.Ok; i++)
        {
            groupNames.Add(new KeyValuePair<string, int[]>(r.String(), r.Ints()));
        }
    }

    /// <summary>
    /// The pinned format-1 fingerprints: a format-1 image is read only when it
    /// carries one of these, and then counts as revision 1.
    /// </summary>
    private static readonly string[] Format1Fingerprints =
    [
        "9096543f80969d8ba477181cc4a67bfeba3f76edbd27425d7b545f875daa3199",
        "8fe300ee5e122022c8e2ba87ff05861880c0986daa87d9ce086b402dcc17e98d",
    ];

    /// <summary>
    /// The 64-bit FNV-1a hash: each byte is XORed in and then multiplied by the FNV prime, so any
    /// change to a byte or to byte order changes the result.
    /// </summary>
    private static ulong Checksum(ReadOnlySpan<byte> data)
    {
        ulong h = 14695981039346656037;
        foreach (byte b in data)
        {
            h ^= b;
            h *= 1099511628211;
        }
        return h;
    }

    // ---- programs ----

    private static int SetIndex(CharSet? set, ref ProgramWriter registry)
    {
        // Index 0 is reserved for a missing set, which is why stored indices start at 1.
        if (set is null)
        {
            return 0;
        }
        // The registry compares sets by reference, so the same instance seen twice gets one index,
        // but two equal sets built separately get two table entries.
        if (!registry.Index.TryGetValue(set, out int at))
        {
            registry.Sets.Add(set);
            // Example: first set A gets 1, then B gets 2, then A again returns 1 from the
            // dictionary without growing the table.
            at = registry.Sets.Count; // 1-based; 0 = absent
            registry.Index.Add(set, at);
        }
        return at;
    }

    private static CharSet? ReadSet(ref Reader rd, ref ProgramReader registry)
    {
        // Reads the one-based index that SetIndex produced and looks it up in the table read at
        // the start of the program.
        int at = rd.Int();
        if (at == 0)
        {
            return null;
        }
        // The unsigned cast folds both bounds into one test: index 3 with two sets fails, and a
        // negative index such as -3 becomes a huge unsigned value and fails too.
        if ((uint)(at - 1) >= registry.Sets.Length)
        {
            rd.Fail();
            return null;
        }
        return registry.Sets[at - 1];
    }

    /// <summary>
    /// Lets WriteProgram assign and look up set indices in one place; passed by ref so additions
    /// made during the counting pass persist.
    /// </summary>
    private struct ProgramWriter
    {
        public Dictionary<CharSet, int> Index;
        public List<CharSet> Sets;
    }

    /// <summary>
    /// Reads the Writer's encoding over a span. Failure is sticky: after the first bad read every
    /// later read returns zero or empty, so callers can read many fields and check Ok once at the
    /// end.
    /// </summary>
    internal ref struct Reader
    {
        // Caps an untrusted count: no length prefix may demand more elements
        // than this, nor more than the bytes that remain in the input.
        private const int MostElements = 1 << 24;

        /// <summary>
        /// The input bytes, the read position, and the sticky failure flag that every read consults
        /// first.
        /// </summary>
        private readonly ReadOnlySpan<byte> data;
        private int at;
        private bool failed;

        public Reader(ReadOnlySpan<byte> data)
        {
            at = 0;
            failed = false;
            this.data = data;
        }

        /// <summary>
        /// Reads as false once any read has failed.
        /// </summary>
        public readonly bool Ok => !failed;

        public readonly bool AtEnd => at == data.Length;

        /// <summary>
        /// Lets callers mark a semantically invalid value as a failure, so it surfaces through the
        /// same Ok checks as a truncation.
        /// </summary>
        public void Fail() => failed = true;

        /// <summary>
        /// The next section's payload, a <c>[0, remaining]</c> bound against
        /// the outer reader: a lying length fails instead of reading past the
        /// body.
        /// </summary>
        public ReadOnlySpan<byte> Payload()
        {
            // The length is bounded by what remains of this reader's data; for example 10 bytes
            // left and a claimed length of 11 fails instead of slicing past the end.
            int n = Int();
            if (failed || n < 0 || n > data.Length - at)
            {
                failed = true;
                return default;
            }
            var s = data.Slice(at, n);
            at += n;
            return s;
        }

        public ReadOnlySpan<byte> Rest()
        {
            // Consumes everything left, so AtEnd holds afterwards even when the reader had already
            // failed and returned an empty span.
            var s = failed ? default : data[at..];
            at = data.Length;
            return s;
        }

        public byte Byte()
        {
            // Reading past the end returns zero and marks the failure instead of throwing.
            if (failed || at >= data.Length)
            {
                failed = true;
                return 0;
            }
            return data[at++];
        }

        public bool Bool()
        {
            // Only 0 and 1 are valid encodings; any other byte fails, so the stream stays strict
            // about how a flag was written.
            byte b = Byte();
            if (b > 1)
            {
                failed = true;
            }
            return b == 1;
        }

        // Bounded decode: a 64-bit LEB128 occupies at most ten bytes; a value
        // still continuing after the tenth fails closed instead of reading on.
        public ulong ULong()
        {
            ulong v = 0;
            // Little-endian base-128: each byte contributes seven bits, low group first, and a
            // clear top bit ends the value; for example bytes AC 02 decode to 0x2C + 2 × 128 =
            // 300.
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = Byte();
                // On a failed reader Byte returns 0, whose clear top bit ends the loop at once.
                v |= (ulong)(b & 0x7Fu) << shift;
                if ((b & 0x80) == 0)
                {
                    return v;
                }
            }
            // Ten bytes elapsed without a clearing continuation bit.
            failed = true;
            return 0;
        }

        public uint UInt()
        {
            ulong v = ULong();
            if (v > uint.MaxValue)
            {
                failed = true;
                return 0;
            }
            return (uint)v;
        }

        public int Int()
        {
            uint u = UInt();
            // Undoes the zigzag encoding: odd values are negative, so 0, 1, 2, 3 decode to 0, -1,
            // 1, -2.
            return (int)(u >> 1) ^ -(int)(u & 1);
        }

        /// <summary>
        /// A collection count, validated before the collection is allocated:
        /// negative values, values above <see cref="MostElements"/>, and
        /// counts that could not even fit in the bytes that remain all fail
        /// closed, so an untrusted prefix can neither force an n-byte
        /// allocation nor wrap into one.
        /// </summary>
        public int Count()
        {
            int n = Int();
            // Every element takes at least one byte, so a count larger than the bytes left cannot
            // be honest; rejecting it keeps allocations bounded by the input size.
            if (n < 0 || n > MostElements || n > data.Length - at)
            {
                failed = true;
                return 0;
            }
            return n;
        }

        // Each primitive array reads a Count first, so none can be allocated
        // ahead of the count's validation.
        public byte[] Bytes()
        {
            int n = Count();
            if (failed)
            {
                return [];
            }
            // The slice cannot go past the end because Count already bounded n by the remaining
            // bytes.
            byte[] result = data.Slice(at, n).ToArray();
            at += n;
            return result;
        }

        public bool[] Bools()
        {
            // A failed count returns 0, so the array is simply empty and the loop does nothing.
            bool[] result = new bool[Count()];
            for (int i = 0; i < result.Length && !failed; i++)
            {
                result[i] = Bool();
            }
            return result;
        }

        public int[] Ints()
        {
            int[] result = new int[Count()];
            for (int i = 0; i < result.Length && !failed; i++)
            {
                result[i] = Int();
            }
            return result;
        }

        public uint[] UInts()
        {
            uint[] result = new uint[Count()];
            for (int i = 0; i < result.Length && !failed; i++)
            {
                result[i] = UInt();
            }
            return result;
        }

        public ushort[] UShorts()
        {
            ushort[] result = new ushort[Count()];
            for (int i = 0; i < result.Length && !failed; i++)
            {
                uint v = UInt();
                if (v > ushort.MaxValue)
                {
                    failed = true;
                }
                result[i] = (ushort)v;
            }
            return result;
        }

        public int[][] IntArrays()
        {
            int[][] result = new int[Count()][];
            // Entries after a failure become empty arrays rather than null, so the array holds no
            // null entries.
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = failed ? [] : Ints();
            }
            return result;
        }

        public string String()
        {
            int n = Count();
            if (failed)
            {
                return string.Empty;
            }
            // The builder is sized by a count already checked against the remaining bytes.
            var b = new System.Text.StringBuilder(n);
            for (int i = 0; i < n && !failed; i++)
            {
                uint c = UInt();
                // Each element is one UTF-16 code unit; a value above 0xFFFF fails the read.
                if (c > char.MaxValue)
                {
                    failed = true;
                }
                b.Append((char)c);
            }
            return b.ToString();
        }

        public string[] Strings()
        {
            string[] result = new string[Count()];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = failed ? string.Empty : String();
            }
            return result;
        }
    }

    /// <summary>
    /// Appends the encoding Reader decodes: zigzag plus base-128 integers, 0 or 1 bytes for flags,
    /// and a length prefix before each array or string.
    /// </summary>
    internal sealed class Writer
    {
        // Grows by doubling, so appending stays amortised O(1) with no length
        // guess to get wrong.
        private byte[] buffer = new byte[256];
        private int length;

        public void Byte(byte value)
        {
            if (length == buffer.Length)
            {
                Array.Resize(ref buffer, buffer.Length * 2);
            }
            buffer[length++] = value;
        }

        public void Bool(bool value) => Byte((byte)(value ? 1 : 0));

        /// <summary>
        /// Zigzag maps signed to unsigned so small negatives stay short: -1 becomes 1, 1 becomes 2,
        /// -2 becomes 3, and each then takes one byte.
        /// </summary>
        public void Int(int value) => ULong((uint)((value << 1) ^ (value >> 31)));

        public void ULong(ulong value)
        {
            // Emits seven bits at a time with the top bit set while more follow; 300 is written as
            // AC then 02.
            while (value >= 0x80)
            {
                Byte((byte)(value | 0x80));
                value >>= 7;
            }
            Byte((byte)value);
        }

        public void UInt(uint value) => ULong(value);

        /// <summary>
        /// Raw writes no length prefix, so the reader must learn the length some other way, as
        /// Body's explicit length does.
        /// </summary>
        public void Raw(ReadOnlySpan<byte> bytes)
        {
            foreach (byte b in bytes)
            {
                Byte(b);
            }
        }

        /// <summary>
        /// The length goes through Int, zigzag included, matching Reader.Count, which reads its
        /// prefix with Int.
        /// </summary>
        public void Bytes(byte[] bytes)
        {
            Int(bytes.Length);
            Raw(bytes);
        }

        public void Bools(bool[] values)
        {
            Int(values.Length);
            foreach (bool v in values)
            {
                Bool(v);
            }
        }

        public void Ints(int[] values)
        {
            Int(values.Length);
            foreach (int v in values)
            {
                Int(v);
            }
        }

        public void UInts(uint[] values)
        {
            Int(values.Length);
            foreach (uint v in values)
            {
                UInt(v);
            }
        }

        public void UShorts(ushort[] values)
        {
            Int(values.Length);
            foreach (ushort v in values)
            {
                UInt(v);
            }
        }

        public void IntArrays(int[][] values)
        {
            Int(values.Length);
            foreach (int[] v in values)
            {
                Ints(v);
            }
        }

        public void String(string value)
        {
            // The length counts UTF-16 code units, each then written as its own integer, so
            // surrogate pairs are stored as two units.
            Int(value.Length);
            foreach (char c in value)
            {
                UInt(c);
            }
        }

        public void Strings(string[] values)
        {
            Int(values.Length);
            foreach (string v in values)
            {
                String(v);
            }
        }

        /// <summary>
        /// Copies only the written prefix, so the spare capacity left by doubling never reaches the
        /// output.
        /// </summary>
        public byte[] ToArray() => buffer.AsSpan(0, length).ToArray();
    }

    private static void WriteProgram(Writer w, Program p, SearchAutomata automata)
    {
        // Reference equality decides whether two instructions share one stored set.
        var registry = new ProgramWriter { Index = new Dictionary<CharSet, int>(ReferenceEqualityComparer.Instance), Sets = [] };
        // First pass: every set the program references is registered before the table is written,
        // because the table must come before anything that refers to it by index.
        foreach (var inst in p.Insts)
        {
            SetIndex(inst.Set, ref registry);
        }
        SetIndex(p.First, ref registry);
        SetIndex(p.LoopSet, ref registry);
        foreach (var s in p.AfterLoopSets)
        {
            SetIndex(s, ref registry);
        }

        // The set table: its size, then each set's range array in registration order, which fixes
        // the indices used below.
        w.Int(registry.Sets.Count);
        foreach (var s in registry.Sets)
        {
            w.Ints(s.Ranges);
        }

        // Every instruction writes all its fields in a fixed order, used or not, since ReadProgram
        // reads them positionally.
        w.Int(p.Insts.Length);
        foreach (var inst in p.Insts)
        {
            // The opcode is written as its byte value; ReadProgram checks it against the known
            // instructions before casting it back.
            w.Int((byte)inst.Op);
            w.Bool(inst.Flag);
            w.Int(inst.R);
            w.Int(SetIndex(inst.Set, ref registry));
            w.Int(inst.Lit);
            w.Int(inst.Len);
            w.Int(inst.X);
            w.Int(inst.Y);
            w.Int(inst.A);
            w.Int(inst.B);
            w.Int(inst.Min);
            w.Int(inst.Max);
            w.Int(inst.Need);
            w.Int(inst.Iter);
            w.Int(inst.M);
            w.Bool(inst.Atomic);
        }

        // From here to the automata the field order must mirror ReadProgram line for line;
        // inserting or reordering a field breaks every image with it.
        w.Int(p.Groups);
        w.Int(p.Loops);
        w.Bool(p.Units);
        w.Bool(p.Anchored);
        w.String(p.Utf16Prefix);
        w.Int(p.Need);

        w.Int(p.Points.Length);
        foreach (var pt in p.Points)
        {
            w.Int(pt.Loop0);
            w.Int(pt.Loop1);
            w.Int(pt.Min0);
            w.Int(pt.Min1);
        }

        w.Int(p.Quick.Length);
        foreach (var q in p.Quick)
        {
            w.ULong(q.Ascii0);
            w.ULong(q.Ascii1);
            w.Bool(q.Other);
            w.Bool(q.Mid);
            w.Bool(q.End);
        }

        // Second lookup of a set registered in the first pass, so this returns its existing index
        // and adds no table entry.
        w.Int(SetIndex(p.First, ref registry));
        w.Int(p.Utf8Literals.Length);
        foreach (byte[] literal in p.Utf8Literals)
        {
            w.Bytes(literal);
        }

        w.Strings(p.Utf16Literals);
        w.String(p.RequiredUtf16);
        w.Int(p.RequiredOffset);
        w.IntArrays(p.CaseForms);
        w.Int(p.RequiredOffsetUtf8);
        w.Int(SetIndex(p.LoopSet, ref registry));
        w.Int(p.LoopMin);
        w.String(p.AfterLoopUtf16);
        w.Bool(p.SkipRun);
        w.Int(p.RequiredCount);
        w.Int(p.AfterLoopMax);
        WriteAlternation(w, p.AfterLoopAlternation);
        w.Int(p.RequiredCountMax);
        w.Int(p.AfterLoopSets.Length);
        foreach (var s in p.AfterLoopSets)
        {
            w.Int(SetIndex(s, ref registry));
        }

        w.Ints(p.AfterLoopMins);
        WriteAlternation(w, p.RequiredAlternation);
        w.Int(p.RequiredAlternationLo);
        w.Int(p.RequiredAlternationHi);
        w.Strings(p.ShapeAlternatives);
        w.Int(p.ShapeCaseAlternatives.Length);
        foreach (var forms in p.ShapeCaseAlternatives)
        {
            w.IntArrays(forms);
        }

        w.Bool(p.LeadingWordBoundary);
        w.Bool(p.AfterLoopEveryStart);
        w.Bool(p.UsesCursor);
        w.Bool(p.Unicode);
        w.Bool(p.ForwardSearch);
        w.Bool(p.HasWindow);
        // The automata close the program's payload; ReadProgram reads them last and rejects the
        // program if they fail to decode.
        automata.WriteTo(w);
    }

    private static Program? ReadProgram(ref Reader r, ref bool unknownOpcode)
    {
        // A failed set count yields an empty table, so later index lookups fail rather than
        // reading a wrongly sized array.
        int setCount = r.Count();
        var registry = new ProgramReader { Sets = new CharSet[r.Ok ? setCount : 0] };
        for (int i = 0; i < registry.Sets.Length && r.Ok; i++)
        {
            int[] ranges = r.Ints();
            // Rejects a range list that WriteProgram's input could not have produced, before a
            // CharSet is built from it.
            if (!IsNormalForm(ranges))
            {
                r.Fail();
                break;
            }
            registry.Sets[i] = new CharSet(ranges);
        }

        // The instruction array is sized from a validated count, or zero when the reader has
        // already failed.
        int count = r.Count();
        var insts = new Inst[r.Ok ? count : 0];
        for (int i = 0; i < insts.Length && r.Ok; i++)
        {
            int op = r.Int();
            if (!r.Ok)
            {
                break;
            }
            // An unknown opcode sets the caller's flag and fails the reader, so TryRead can report
            // UnknownOpcode in place of plain damage.
            if (!Instructions.IsKnown(op))
            {
                unknownOpcode = true;
                r.Fail();
                break;
            }
            // The initializer reads fields in the order WriteProgram wrote them; a failure
            // part-way leaves zeros that the final Ok check rejects.
            insts[i] = new Inst((Op)(byte)op)
            {
                Flag = r.Bool(),
                R = r.Int(),
                Set = ReadSet(ref r, ref registry),
                Lit = r.Int(),
                Len = r.Int(),
                X = r.Int(),
                Y = r.Int(),
                A = r.Int(),
                B = r.Int(),
                Min = r.Int(),
                Max = r.Int(),
                Need = r.Int(),
                Iter = r.Int(),
                M = r.Int(),
                Atomic = r.Bool(),
            };
        }

        int groups = r.Int();
        int loops = r.Int();
        bool units = r.Bool();
        bool anchored = r.Bool();
        string utf16Prefix = r.String();
        int need = r.Int();

        // Memo points are four integers each, read in WriteProgram's order.
        int pointCount = r.Count();
        var points = new MemoPoint[r.Ok ? pointCount : 0];
        for (int i = 0; i < points.Length && r.Ok; i++)
        {
            points[i] = new MemoPoint { Loop0 = r.Int(), Loop1 = r.Int(), Min0 = r.Int(), Min1 = r.Int() };
        }

        int quickCount = r.Count();
        var quick = new Quick[r.Ok ? quickCount : 0];
        for (int i = 0; i < quick.Length && r.Ok; i++)
        {
            quick[i] = new Quick { Ascii0 = r.ULong(), Ascii1 = r.ULong(), Other = r.Bool(), Mid = r.Bool(), End = r.Bool() };
        }

        var first = ReadSet(ref r, ref registry);
        int literalCount = r.Count();
        var utf8Literals = new byte[r.Ok ? literalCount : 0][];
        for (int i = 0; i < utf8Literals.Length && r.Ok; i++)
        {
            utf8Literals[i] = r.Bytes();
        }

        string[] utf16Literals = r.Strings();
        string requiredUtf16 = r.String();
        int requiredOffset = r.Int();
        int[][] caseForms = r.IntArrays();
        int requiredOffsetUtf8 = r.Int();

        var loopSet = ReadSet(ref r, ref registry);
        int loopMin = r.Int();
        string afterLoopUtf16 = r.String();
        bool skipRun = r.Bool();
        int requiredCount = r.Int();
        int afterLoopMax = r.Int();
        var afterLoopAlternation = ReadAlternation(ref r);
        int requiredCountMax = r.Int();
        int afterLoopSetCount = r.Count();
        var afterLoopSets = new CharSet[r.Ok ? afterLoopSetCount : 0];
        for (int i = 0; i < afterLoopSets.Length && r.Ok; i++)
        {
            // A missing set is not allowed in this list, so index 0 fails the reader here.
            afterLoopSets[i] = ReadSet(ref r, ref registry) ?? Failed<CharSet>(ref r);
        }

        int[] afterLoopMins = r.Ints();
        var requiredAlternation = ReadAlternation(ref r);
        int alternationLo = r.Int();
        int alternationHi = r.Int();
        string[] shapeAlternatives = r.Strings();
        int shapeFormSetCount = r.Count();
        var shapeCaseAlternatives = new int[r.Ok ? shapeFormSetCount : 0][][];
        for (int i = 0; i < shapeCaseAlternatives.Length && r.Ok; i++)
        {
            shapeCaseAlternatives[i] = r.IntArrays();
        }
        bool leadingWordBoundary = r.Bool();
        bool afterLoopEveryStart = r.Bool();
        bool usesCursor = r.Bool();
        bool unicode = r.Bool();
        bool forwardSearch = r.Bool();
        bool hasWindow = r.Bool();

        // Read last because the automata are written last; a null result means the automata could
        // not be decoded.
        var automata = SearchAutomata.ReadFrom(ref r);
        // A failed read or inconsistent cross-references returns null, which TryRead turns into
        // Damaged or, after an unknown opcode, UnknownOpcode.
        if (!r.Ok || automata is null || !Consistent(insts, quick, points, groups, utf8Literals, utf16Literals))
        {
            return null;
        }

        // Constructor arguments come in the order the fields were read; the later flags and
        // automata are set through members after construction.
        var result = new Program(insts, groups, loops, units, anchored, utf16Prefix, need, points, quick, first, utf8Literals, utf16Literals,
            requiredUtf16, requiredOffset, caseForms, requiredOffsetUtf8, loopSet, loopMin, afterLoopUtf16, skipRun, requiredCount, afterLoopMax,
            afterLoopAlternation, requiredCountMax, afterLoopSets, afterLoopMins, requiredAlternation, alternationLo, alternationHi);
        result.SetShape(shapeAlternatives, shapeCaseAlternatives);
        result.LeadingWordBoundary = leadingWordBoundary;
        result.AfterLoopEveryStart = afterLoopEveryStart;
        result.UsesCursor = usesCursor;
        result.Unicode = unicode;
        result.ForwardSearch = forwardSearch;
        result.HasWindow = hasWindow;
        result.SetAutomata(automata);
        return result;
    }

    // The cross-references the executors follow are validated up front, so a
    // corrupt program is rejected here.
    private static bool Consistent(Inst[] insts, Quick[] quick, MemoPoint[] points, int groups, byte[][] utf8Literals, string[] utf16Literals)
    {
        // The last instruction must be Match, with one Quick entry per instruction and one UTF-8
        // literal per UTF-16 literal.
        if (insts.Length == 0 || insts[^1].Op != Op.Match || quick.Length != insts.Length ||
            groups < 0 || utf8Literals.Length != utf16Literals.Length)
        {
            return false;
        }

        foreach (var inst in insts)
        {
            // X and Y may be -1 or any index up to the instruction count, inclusive; Lit may be -1
            // or a valid literal index; M ranges from 0 to the memo-point count, inclusive.
            if (inst.X < -1 || inst.X > insts.Length ||
                inst.Y < -1 || inst.Y > insts.Length ||
                inst.Lit < -1 || inst.Lit >= utf16Literals.Length ||
                inst.M < 0 || inst.M > points.Length)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsNormalForm(int[] ranges)
    {
        // Ranges come in from/to pairs, so an odd length cannot be a valid set.
        if ((ranges.Length & 1) != 0)
        {
            return false;
        }
        // Starting at -2 lets the first range begin at 0, since 0 <= -2 + 1 is false.
        int previousTo = -2;
        for (int i = 0; i < ranges.Length; i += 2)
        {
            int from = ranges[i], to = ranges[i + 1];
            // Pairs must ascend with a gap between them: [0x41,0x5A, 0x5B,0x60] fails because 0x5B
            // touches 0x5A, and a range ending beyond the Unicode maximum fails too.
            if (from <= previousTo + 1 || to < from || to > EcmaRegexUnicode.Max)
            {
                return false;
            }
            previousTo = to;
        }
        return true;
    }

    private static T Failed<T>(ref Reader r) where T : class
    {
        // Marks the reader failed and returns null so the call fits in an expression; the caller's
        // later Ok check is what rejects the result.
        r.Fail();
        return null!;
    }

    private static void WriteAlternation(Writer w, AlternationSearch? search)
    {
        // A missing search is encoded by its kind tag alone, with no payload.
        if (search is null)
        {
            w.Int(NoAlternation);
        }
        else if (search.Forms is { } forms)
        {
            // The forms layout: a count, then each form as an array of int arrays; a search with
            // forms is written this way even if it also has literals.
            w.Int(FormsAlternation);
            w.Int(forms.Length);
            foreach (var form in forms)
            {
                w.IntArrays(form);
            }
        }
        else
        {
            // Otherwise the literals are written as a length-prefixed string array.
            w.Int(LiteralAlternation);
            w.Strings(search.Literals);
        }
    }

    private static AlternationSearch? ReadAlternation(ref Reader r)
    {
        // The kind tag selects the layout that follows; it must be one of the three values
        // WriteAlternation uses.
        int kind = r.Int();
        switch (kind)
        {
            case NoAlternation:
                return null;
            case LiteralAlternation:
            {
                string[] literals = r.Strings();
                // An empty literal list is rejected as well as a failed read, since
                // WriteAlternation writes a missing search with the NoAlternation tag instead.
                return r.Ok && literals.Length > 0 ? AlternationSearch.Create(literals) : Failed<AlternationSearch>(ref r);
            }
            case FormsAlternation:
            {
                int count = r.Count();
                var forms = new int[r.Ok ? count : 0][][];
                for (int i = 0; i < forms.Length && r.Ok; i++)
                {
                    forms[i] = r.IntArrays();
                }

                // CreateForms may return null for forms it cannot use, which fails the read; if
                // the reader had already failed, null is returned without failing it again.
                return r.Ok ? AlternationSearch.CreateForms(forms) ?? Failed<AlternationSearch>(ref r) : null;
            }
            default:
                // Any unknown kind tag fails the reader, so an image from a newer layout is
                // rejected rather than misread.
                return Failed<AlternationSearch>(ref r);
        }
    }

    /// <summary>
    /// The set table read at the start of a program; ReadSet maps one-based indices into it.
    /// </summary>
    private struct ProgramReader
    {
        public CharSet[] Sets;
    }
}
