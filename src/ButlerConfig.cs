/*
 * Declares the bone servant's four settings in one config section. The entries stay null until
 * Bind runs, so it must be called before stations or tables read their values.
 */
using BepInEx.Configuration;

namespace RacesOfValheim
{
    public static class ButlerConfig
    {
        public static ConfigEntry<string> SigilItem;
        public static ConfigEntry<float> WorkRadius;
        public static ConfigEntry<float> FuelThreshold;
        public static ConfigEntry<float> ResummonSeconds;

        public static void Bind(ConfigFile config)
        {
            SigilItem = config.Bind(
                "Butler - Bone Servant", "Sigil Item", "BoneFragments",
                new ConfigDescription("Prefab name of the item that marks a chest as the servant's. A chest holding at least one of these is worked from and delivered to; every other chest is left alone. The sigil itself is never taken and never processed."));
            WorkRadius = config.Bind(
                "Butler - Bone Servant", "Work Radius", 20f,
                new ConfigDescription("Metres from the Servant's Table within which chests and stations are served.",
                    new AcceptableValueRange<float>(5f, 40f)));
            // Multiplied by a station's maximum fuel. With 0.25 and a maximum of 10, fuel is added
            // only once the burning amount drops below 2.5. At 2 burning, FloorToInt(10 - 2) = 8
            // is wanted.
            FuelThreshold = config.Bind(
                "Butler - Bone Servant", "Fuel Threshold", 0.25f,
                new ConfigDescription("Refuel a station when its fuel drops below this fraction of its maximum, and only while it has something to work on.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // At zero the table's cooldown check returns 0 and raising is immediate. Otherwise the
            // wait is this value minus the seconds since the stamped raise time.
            ResummonSeconds = config.Bind(
                "Butler - Bone Servant", "Resummon Cooldown", 0f,
                new ConfigDescription("Seconds that must pass before a fallen servant can be raised again. Zero is free and immediate, which is what the test runs on.",
                    new AcceptableValueRange<float>(0f, 600f)));
        }
    }
}
