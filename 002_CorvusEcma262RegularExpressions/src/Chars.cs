namespace Corvus.Ecma262.Unicode;

/// <summary>Code points the ECMAScript grammar names.</summary>
internal static class Chars
{
    /// <summary>ZERO WIDTH NON-JOINER, which may continue an identifier or a group name.</summary>
    public const int ZWNJ = 0x200C;

    /// <summary>ZERO WIDTH JOINER, which may continue an identifier or a group name.</summary>
    public const int ZWJ = 0x200D;
}
