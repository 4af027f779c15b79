using System.Runtime.InteropServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Needle construction from literal text and from per-alternative character form sets.
/// </summary>
internal static class Needles
{
    /// <summary>A UTF8 needle from <paramref name="text"/>'s encoding.</summary>
    public static Needle<byte> Utf8(string text) => new(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>A UTF16 needle from <paramref name="text"/>.</summary>
    public static Needle<ushort> Utf16(string text) => new(MemoryMarshal.Cast<char, ushort>(text.AsSpan()).ToArray());

    /// <summary>
    /// A <see cref="MultiNeedle{T}"/> over <paramref name="texts"/>: UTF8 needles from their
    /// encodings when <paramref name="utf8"/> is set, UTF16 needles from their
    /// characters otherwise.
    /// </summary>
    public static MultiNeedle<T> Multi<T>(string[] texts, bool utf8, bool leadOnly = false) where T : unmanaged, IEquatable<T>
    {
        Needle<T>[] needles = new Needle<T>[texts.Length];
        for (int i = 0; i < texts.Length; i++)
        {
            needles[i] = new(utf8 ? MemoryMarshal.Cast<byte, T>(System.Text.Encoding.UTF8.GetBytes(texts[i])).ToArray()
                                  : MemoryMarshal.Cast<char, T>(texts[i].AsSpan()).ToArray());
        }
        return new(needles, leadOnly);
    }

    /// <summary>
    /// Builds one needle whose sequences run through the alternative's forms in parallel; extras
    /// gets the forms that are encoded to a different length, and window gets the sum of each
    /// position's widest encoding.
    /// </summary>
    public static Needle<T> Forms<T>(int[][] forms, bool utf8, out int[] extras, out int window) where T : unmanaged, IEquatable<T>
    {
        List<int> extraList = [];
        int depth = 1;
        foreach (int[] alternative in forms)
        {
            // The depth is the largest number of forms at any position, and at least one.
            depth = Math.Max(depth, alternative.Length);
        }
        List<T>[] sequences = new List<T>[depth];
        for (int i = 0; i < depth; i++) { sequences[i] = []; }
        int[] spans = new int[forms.Length + 1];
        window = 0;
        for (int i = 0; i < forms.Length; i++)
        {
            // Spans records where each position starts in the sequences; they are all the same
            // length, so the first sequence's offsets apply to every one.
            spans[i] = sequences[0].Count;
            int[] alternative = forms[i];
            // The first form sets the length every sequence uses at this position, which keeps the
            // spans aligned across sequences.
            int baseLength = Encode<T>(alternative[0], utf8).Length;
            int widest = baseLength; // the window counts each position's widest form
            List<T[]> encoded = [];
            foreach (int codePoint in alternative)
            {
                // a form whose encoded length differs from the first form's goes to the extras
                T[] characters = Encode<T>(codePoint, utf8);
                widest = Math.Max(widest, characters.Length);
                if (characters.Length == baseLength) { encoded.Add(characters); }
                else { extraList.Add(codePoint); }
            }
            // For example 'k' with its Kelvin sign form is 1 byte and 3 bytes in UTF8, so it adds
            // 3 to the UTF8 window.
            window += widest;
            // a position with fewer forms repeats its last form in the remaining sequences
            for (int j = 0; j < depth; j++) { sequences[j].AddRange(encoded[Math.Min(j, encoded.Count - 1)]); }
        }
        spans[forms.Length] = sequences[0].Count;
        extras = extraList.ToArray();
        // drop duplicate sequences, keeping the first of each in order
        T[][] distinct = new T[depth][];
        for (int j = 0; j < depth; j++) { distinct[j] = sequences[j].ToArray(); }
        int unique = 1;
        for (int j = 1; j < depth; j++)
        {
            bool duplicate = false;
            // Quadratic in depth, which stays small because it is the number of forms per
            // position.
            for (int k = 0; k < unique; k++) { duplicate |= distinct[k].AsSpan().SequenceEqual(distinct[j]); }
            if (!duplicate) { distinct[unique++] = distinct[j]; }
        }
        // The first sequence is always kept, since unique starts at 1.
        return new(distinct.AsSpan(0, unique).ToArray(), spans);
    }

    private static T[] Encode<T>(int codePoint, bool utf8) where T : unmanaged
    {
        System.Text.StringBuilder sb = new();
        // AppendRune writes a supplementary code point as a surrogate pair, so a UTF16 encoding
        // can take two units.
        Compiler.AppendRune(sb, codePoint);
        string text = sb.ToString();
        return utf8 ? MemoryMarshal.Cast<byte, T>(System.Text.Encoding.UTF8.GetBytes(text)).ToArray()
                    : MemoryMarshal.Cast<char, T>(text.AsSpan()).ToArray();
    }
}
