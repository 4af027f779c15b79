using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// A rarity score per code unit, for choosing rare units in needles such as a <see cref="Needle{T}"/>.
/// ASCII scores follow English letter frequency, with space, line breaks and common punctuation; capitals
/// score as rare, slightly less so for the most frequent letters. UTF8 lead and continuation bytes, UTF16
/// units of common script blocks, and surrogates get fixed scores. Higher is rarer.
/// </summary>
internal static class UnitRarity
{
    public static int Of(byte b) => Bytes[b];

    /// <summary>
    /// Below 128 a UTF16 unit shares the byte table; Latin, Greek to Syriac, Indic, Hangul Jamo and
    /// kana blocks score 240, high surrogates 200, low surrogates 245, anything else 251.
    /// </summary>
    public static int Of(ushort c) => c < 128 ? Bytes[c] : c < 0x0250 || (c >= 0x0370 && c < 0x0700) || (c >= 0x0900 && c < 0x0E80) || (c >= 0x3040 && c < 0x3100) || (c >= 0x1100 && c < 0x1200) ? 240 : c >= 0xD800 && c < 0xDC00 ? 200 : c >= 0xDC00 && c < 0xE000 ? 245 : 251;

    /// <summary>
    /// Only byte and ushort are expected; any other unmanaged T is read as a ushort.
    /// </summary>
    public static int Of<T>(T unit) where T : unmanaged => typeof(T) == typeof(byte) ? Of(Unsafe.As<T, byte>(ref unit)) : Of(Unsafe.As<T, ushort>(ref unit));

    private static readonly byte[] Bytes = MakeBytes();

    private static byte[] MakeBytes()
    {
        byte[] bytes = new byte[256];
        // Every unit not set below keeps 254, so unlisted ASCII symbols and lead bytes from 0xF0
        // up count as rare.
        for (int i = 0; i < 256; i++) { bytes[i] = 254; }
        (char C, int Score)[] common = new[] { ('e', 102), ('t', 73), ('a', 66), ('o', 60), ('i', 56), ('n', 54), ('s', 50),
                                                ('h', 49), ('r', 48), ('d', 34), ('l', 32), ('c', 22), ('u', 22), ('m', 19), ('w', 19), ('f', 18),
                                                ('g', 16), ('y', 16), ('p', 15), ('b', 12), ('v', 8), ('k', 6), ('j', 2), ('x', 2), ('q', 1), ('z', 1) };
        foreach ((char c, int score) in common)
        {
            // For example 'e' scores 255 - 102 = 153, the most common letter, and 'q' scores 254.
            bytes[c] = (byte)(255 - score);
            // capitals score as rare, a little less so for the most frequent letters
            bytes[char.ToUpperInvariant(c)] = (byte)(255 - Math.Max(1, score / 30));
        }
        // Space scores below every letter, so it is never preferred as a rare unit.
        bytes[' '] = 85;
        bytes['\n'] = bytes['\r'] = 235;
        bytes['.'] = 248;
        bytes[','] = 247;
        for (int i = 0xC0; i < 0xE0; i++) { bytes[i] = 55; }  // two byte lead: accented words read in English UTF8
        for (int i = 0xE0; i < 0xF0; i++) { bytes[i] = 105; } // three byte lead: CJK
        // Set after the lead-byte ranges, but the ranges do not overlap, so the order has no
        // effect.
        for (int i = 0x80; i < 0xC0; i++) { bytes[i] = 240; } // UTF8 continuation
        return bytes;
    }
}
