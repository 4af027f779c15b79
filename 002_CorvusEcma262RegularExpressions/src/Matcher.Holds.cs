using System;

namespace Corvus.Ecma262.RegularExpressions;

public static partial class Matcher
{
    // Whether the character is one of the forms listed.
    internal static bool Holds(int[] characters, int c)
    {
        // A linear search is used; each form lists only a few characters.
        for(int a=0;a<characters.Length;a++){if(characters[a]==c){return true;}}
        return false;
    }
}
