using System.Buffers;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Search state for a literal alternation: the literals, their UTF8 and UTF16 needles, and the
/// optional Teddy and string searches over them.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class AlternationSearch
{
    /// <summary>
    /// The minimum needle scan cost at which the string and Teddy searches are used.
    /// </summary>
    internal const double NeedleOverStrings = 0.35;

    private AlternationSearch(string[] literals, byte[][] utf8, int[][][] forms, Needle<byte>[] needles8, Needle<ushort>[] needles16, int[] extras8, int[] extras16, int[] stringsExtras16, int window8, int window16)
    {
        // Only the UTF16 extras count here; UTF8 extras do not affect this flag.
        NeedlesCompleteUtf16 = extras16.Length == 0;
        Literals = literals;
        LiteralsUtf8 = utf8;
        Forms = forms;
        NeedlesUtf8 = needles8;
        NeedlesUtf16 = needles16;
        MultiUtf8 = new(needles8, leadOnly: false);
        MultiUtf16 = new(needles16, leadOnly: false);
        // Extras come from code points converted to text, one needle per extra form, matched only
        // on their leading unit.
        ExtrasUtf8 = extras8.Length == 0 ? null : Needles.Multi<byte>(Array.ConvertAll(extras8, Rune), utf8: true, leadOnly: true);
        WindowUtf8 = window8;
        WindowUtf16 = window16;
        // whether every literal is ASCII, a condition of the string search below
        bool asciiUtf16 = true;
        foreach (string literal in literals)
        {
            // A char of 128 or more rules out the string search and the packed Teddy scan.
            for (int i = 0; i < literal.Length; i++) { char c = literal[i]; asciiUtf16 &= c < 128; }
        }
        // the shortest needle length per encoding
        int minLengthUtf8 = int.MaxValue, minLengthUtf16 = int.MaxValue;
        foreach (Needle<byte> needle in needles8) { minLengthUtf8 = Math.Min(minLengthUtf8, needle.Length); }
        foreach (Needle<ushort> needle in needles16) { minLengthUtf16 = Math.Min(minLengthUtf16, needle.Length); }
        // Teddy over the UTF16 needles: at most 32 needles of at least two units each
        bool teddyUtf16 = Teddy<ushort>.Supported && needles16.Length <= Teddy<ushort>.MostLiterals && minLengthUtf16 >= 2 && MultiUtf16.Two;
        // the packed Teddy scan: ASCII literals from form sets, with no UTF16 extras
        bool packedEligible = asciiUtf16 && forms != null && Teddy<ushort>.PackedSupported && needles16.Length <= Teddy<ushort>.MostLiterals && minLengthUtf16 >= 2 && MultiUtf16.Cost >= NeedleOverStrings && extras16.Length == 0;
        // taken only when the string search would have forms to verify
        bool packedExtras = packedEligible && stringsExtras16.Length != 0;
        // the string search over ASCII literals, unless the packed scan is taken; case-insensitive for form sets
        Strings = asciiUtf16 && (!packedExtras) && MultiUtf16.Cost >= NeedleOverStrings ? SearchValues.Create(literals, forms == null ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) : null;
        // the packed scan uses lead-only Teddy; otherwise Teddy only when there is no string search
        TeddyUtf16 = packedExtras ? new(needles16, leadOnly: true) : Strings == null && teddyUtf16 ? new(needles16, leadOnly: false) : null;
        // Unlike UTF16, UTF8 Teddy does not depend on the string search or on any MultiUtf8.Two
        // condition.
        TeddyUtf8 = Teddy<byte>.Supported && needles8.Length <= Teddy<byte>.MostLiterals && minLengthUtf8 >= 2 && MultiUtf8.Cost >= NeedleOverStrings ? new(needles8, leadOnly: false) : null;
        // With a string search the extras also hold the forms that differ from their first form by
        // more than case, since OrdinalIgnoreCase matching covers only case forms.
        int[] extrasForm = Strings != null ? stringsExtras16 : extras16;
        ExtrasUtf16 = extrasForm.Length == 0 ? null : Needles.Multi<ushort>(Array.ConvertAll(extrasForm, Rune), utf8: false, leadOnly: true);
    }

    /// <summary>The alternatives' literals; for form sets, each built from every position's first form.</summary>
    public string[] Literals { get; }

    /// <summary>Each <see cref="Literals"/> entry's UTF8 encoding.</summary>
    public byte[][] LiteralsUtf8 { get; }

    /// <summary>The per-alternative form sets; <see langword="null"/> for a plain literal search.</summary>
    public int[][][] Forms { get; }

    /// <summary>The UTF8 needle per alternative.</summary>
    public Needle<byte>[] NeedlesUtf8 { get; }

    /// <summary>The UTF16 needle per alternative.</summary>
    public Needle<ushort>[] NeedlesUtf16 { get; }

    /// <summary>Whether the UTF16 needles cover every form, with no extras.</summary>
    public bool NeedlesCompleteUtf16 { get; }

    /// <summary>
    /// The UTF8 needles as one multi-needle search.
    /// </summary>
    public MultiNeedle<byte> MultiUtf8 { get; }

    /// <summary>
    /// The UTF16 needles as one multi-needle search.
    /// </summary>
    public MultiNeedle<ushort> MultiUtf16 { get; }

    /// <summary>
    /// The UTF8 search over the extra forms: <see langword="null"/> when there are none.
    /// </summary>
    public MultiNeedle<byte> ExtrasUtf8 { get; }

    /// <summary>
    /// The UTF16 search over the extra forms: <see langword="null"/> when there are none.
    /// </summary>
    public MultiNeedle<ushort> ExtrasUtf16 { get; }

    /// <summary>
    /// The widest alternative's UTF8 length in bytes; zero for a plain literal search.
    /// </summary>
    public int WindowUtf8 { get; }

    /// <summary>
    /// The widest alternative's UTF16 length in chars; zero for a plain literal search.
    /// </summary>
    public int WindowUtf16 { get; }

    /// <summary>
    /// The literals as a <see cref="System.Buffers.SearchValues{T}"/> of strings when they are all ASCII,
    /// else <see langword="null"/>.
    /// </summary>
    public SearchValues<string> Strings { get; }

    /// <summary>
    /// The UTF8 needles as a <see cref="Teddy{T}"/>.
    /// </summary>
    public Teddy<byte> TeddyUtf8 { get; }

    /// <summary>
    /// The UTF16 needles as a <see cref="Teddy{T}"/>.
    /// </summary>
    public Teddy<ushort> TeddyUtf16 { get; }

    /// <summary>
    /// Creates an <see cref="AlternationSearch"/> over literal alternatives.
    /// </summary>
    /// <param name="literals">The literals.</param>
    public static AlternationSearch Create(string[] literals)
    {
        byte[][] utf8 = new byte[literals.Length][];
        Needle<byte>[] needles8 = new Needle<byte>[literals.Length];
        Needle<ushort>[] needles16 = new Needle<ushort>[literals.Length];
        for (int i = 0; i < literals.Length; i++)
        {
            utf8[i] = Encoding.UTF8.GetBytes(literals[i]);
            needles8[i] = new(utf8[i]);
            needles16[i] = Needles.Utf16(literals[i]);
        }
        // Plain literals have no forms, extras or windows, so the string search, when taken, is
        // ordinal.
        return new(literals, utf8, null, needles8, needles16, [], [], [], 0, 0);
    }

    /// <summary>
    /// A case-insensitive search over per-alternative form sets; <see langword="null"/> when a needle cannot search them.
    /// </summary>
    /// <param name="forms">The form sets.</param>
    public static AlternationSearch? CreateForms(int[][][] forms)
    {
        int alternatives = forms.Length;
        string[] literals = new string[alternatives];
        byte[][] utf8 = new byte[alternatives][];
        Needle<byte>[] needles8 = new Needle<byte>[alternatives];
        Needle<ushort>[] needles16 = new Needle<ushort>[alternatives];
        // the extras per encoding, and the forms whose case differs from their position's first form
        List<int> extras8 = [], extras16 = [], joint = [];
        int window8 = 0, window16 = 0;
        for (int i = 0; i < alternatives; i++)
        {
            Needle<byte> needle8 = Needles.Forms<byte>(forms[i], utf8: true, out int[] x8, out int w8);
            Needle<ushort> needle16 = Needles.Forms<ushort>(forms[i], utf8: false, out int[] x16, out int w16);
            needles8[i] = needle8;
            needles16[i] = needle16;
            // Gives up on the whole alternation as soon as any alternative's needle cannot search,
            // in either encoding.
            if (!needle8.CanSearch || !needle16.CanSearch) { return null; }
            extras8.AddRange(x8);
            extras16.AddRange(x16);
            // Each encoding keeps the largest window over all alternatives.
            window8 = Math.Max(window8, w8);
            window16 = Math.Max(window16, w16);
            // the alternative's literal from each position's first form
            StringBuilder sb = new();
            foreach (int[] form in forms[i])
            {
                Compiler.AppendRune(sb, form[0]);
                // Forms with the same upper case as the first form are already found by a
                // case-insensitive string search; the rest are collected for verification.
                foreach (int codePoint in form) { if (!SameUpper(codePoint, form[0])) { joint.Add(codePoint); } }
            }
            literals[i] = sb.ToString();
            utf8[i] = Encoding.UTF8.GetBytes(literals[i]);
        }
        // The third extras list joins the UTF16 extras with those forms, with duplicates removed
        // and first-seen order kept.
        return new(literals, utf8, forms, needles8, needles16, [.. extras8.Distinct()], [.. extras16.Distinct()], [.. extras16.Concat(joint).Distinct()], window8, window16);
    }

    /// <summary>Ordinal case-insensitive equality within the BMP, exact equality beyond it.</summary>
    private static bool SameUpper(int a, int b) => a <= 0xFFFF && b <= 0xFFFF
        ? string.Equals(((char)a).ToString(), ((char)b).ToString(), StringComparison.OrdinalIgnoreCase) : a == b;

    /// <summary>A code point's UTF16 text.</summary>
    private static string Rune(int codePoint)
    {
        StringBuilder sb = new();
        Compiler.AppendRune(sb, codePoint);
        return sb.ToString();
    }
}
