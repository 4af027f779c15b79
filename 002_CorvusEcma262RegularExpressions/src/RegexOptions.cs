/*
 * Public option types: two flag enums whose members are distinct bits combinable with bitwise OR,
 * and edition and Unicode-version selectors whose zero member is the default.
 */
namespace Corvus.Ecma262.RegularExpressions;

[Flags]
public enum RegexBuildOptions
{
    None = 0,
    Eager = 1,
}

public enum RegexEdition
{
    Current = 0,
    Es2020 = 1,
}

[Flags]
public enum RegexFlags
{
    None = 0,
    HasIndices = 1,
    Global = 2,
    IgnoreCase = 4,
    Multiline = 8,
    DotAll = 16,
    Unicode = 32,
    UnicodeSets = 64,
    Sticky = 128,
}

public enum RegexUnicodeVersion
{
    Default = 0,
    V13 = 13,
    V17 = 17,
    V18 = 18,
    /// <summary>
    /// int.MaxValue orders above every numbered version.
    /// </summary>
    Latest = int.MaxValue,
}
