// Stand-in for the game's own assembly: Localization members the Jotunn stand-in needs (until the owner's are on main).
using System.Collections.Generic;

public partial class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text)
    {
        m_translations[key] = text;
    }
}
