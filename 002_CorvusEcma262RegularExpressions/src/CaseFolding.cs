using System.ComponentModel;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>Codepoint case folding as ECMA-262 regular expressions canonicalize characters.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class CaseFolding
{
    /// <summary>The canonical comparison value of a codepoint for backreference and character-class matching, using the Unicode 17.0.0 data.</summary>
    public static int Canonicalize(int r, bool unicode) => UnicodeTables.V17.Canonicalize(r, unicode);

    /// <summary>The canonical comparison value of a codepoint for backreference and character-class matching, using the pinned version.</summary>
    public static int Canonicalize(int r, bool unicode, RegexUnicodeVersion version) =>
        UnicodeTables.For(version).Canonicalize(r, unicode);
}
