// Stand-in for the game's own assembly: StringExtensionMethods (a string hash that is the same on every run).
using System;

public static partial class StringExtensionMethods
{
    // 32-bit FNV-1a over the UTF-16 code units: deterministic, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        if (str == null)
        {
            return 0;
        }
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}
