using System;

namespace Corvus.Ecma262.RegularExpressions;

public static partial class Matcher
{
    // Whether the character is one of the forms listed.
    internal static bool Holds<TUnit, TEncoding>(int[] character, int c) where TUnit: unmanaged,IEquatable<TUnit> where TEncoding: struct,ITextEncoding<TUnit>
    {
        // A linear search is used; each form lists only a few characters.
        for(int a=0;a<character.Length;a++){if(character[a]==c){return true;}}
        return false;
    }
}
