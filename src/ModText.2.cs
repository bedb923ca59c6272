using System.Linq;

namespace RacesOfValheim
{
    // One place that localizes a mod string and resolves nested tokens. Without a Localization
    // instance the key itself is returned in brackets.
    internal static class ModText
    {
        public static string Get(string key, params object[] args)
        {
            if (Localization.instance == null) return "[" + key + "]";

            // A parameter that is itself a mod key is resolved into the selected language first:
            // Localization.Localize does not re-scan what it substituted.
            string[] resolved = [.. args.Select(a => Localization.instance.Localize(a?.ToString() ?? ""))];

            string text = Localization.instance.Localize("$" + key, resolved);

            // A token nested inside a token comes back with its "$" still literal; one further pass
            // settles it.
            if (text.IndexOf('$') >= 0)
            {
                text = Localization.instance.Localize(text);
            }

            return text;
        }

        // A race's localized name, or its description with parameters, in the selected language.
        public static string RaceName(string raceId) => Get(RaceKey(raceId) + "_name");

        public static string RaceDescription(string raceId, params object[] args) =>
            Get(RaceKey(raceId) + "_desc", args);

        private static string RaceKey(string raceId) => "rov_race_" + raceId.ToLowerInvariant();
    }
}
