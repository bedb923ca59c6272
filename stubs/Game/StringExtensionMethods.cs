// Stand-in for the game's own assembly: StringExtensionMethods (a stable string hash, the same every run).
using System;

public static partial class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: deterministic, unlike string.GetHashCode.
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
