/*
 * Turns a localisation key and arguments into display text, with race name and description keys
 * built from a race id. Get localises each argument, then the "$"-prefixed key with those results;
 * if the output still holds a '$', it is localised once more so tokens inside the translation are
 * resolved. With no localisation loaded it returns the key in brackets.
 */
using System.Linq;

namespace RacesOfValheim
{
    internal static class ModText
    {
        public static string Get(string key, params object[] args)
        {
            if (Localization.instance == null) return "[" + key + "]";

            // A null argument becomes an empty string.
            string[] localized = args.Select(a => Localization.instance.Localize(a?.ToString() ?? "")).ToArray();
            string text = Localization.instance.Localize("$" + key, localized);
            return text.IndexOf('$') >= 0 ? Localization.instance.Localize(text) : text;
        }

        public static string RaceName(string raceId)
        {
            return Get(RaceKey(raceId) + "_name");
        }

        public static string RaceDescription(string raceId, params object[] args)
        {
            return Get(RaceKey(raceId) + "_desc", args);
        }

        private static string RaceKey(string raceId)
        {
            // Example: "Aswid" becomes "rov_race_aswid", so RaceName looks up
            // "$rov_race_aswid_name".
            return "rov_race_" + raceId.ToLowerInvariant();
        }
    }
}
