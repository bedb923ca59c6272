/*
 * Holds the Sverm setup calls and per-frame work on a MonoBehaviour, so static code elsewhere can
 * run coroutines on it through Instance.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Everything Sverm-specific that needs a MonoBehaviour or a public entry point lives
    // here: asset registration, the per-frame ticks and the periodic state publish.
    public class SvermRace : MonoBehaviour
    {
        public static SvermRace Instance;

        private void Awake()
        {
            // The last SvermRace to wake wins. While this is null, SvermRavagerForm enters and
            // exits at once, with no animation delay or tween.
            Instance = this;
        }

        public void CreateModAssets()
        {
            SvermStatusEffects.RegisterStatusEffects();
            SvermClawSlot.EnsureRegistered();
            SvermFood.Register();
            SvermWorker.Register();
            SvermBrood.Register();
            SvermBlisterTick.Register();
            SvermHive.Register();
            SvermHiveMarketPiece.Register();
            SvermRavagerForm.BuildTemplate();
        }

        /// <summary>
        /// True only when the local player exists and its custom data holds Race exactly equal to
        /// "Sverm".
        /// </summary>
        public static bool IsSverm() =>
            Player.m_localPlayer != null
            && Player.m_localPlayer.m_customData.ContainsKey("Race")
            && Player.m_localPlayer.m_customData["Race"] == "Sverm";

        private float nextStatePublish;

        private void Update()
        {
            // Both ticks run before the Sverm check below, so they get the player even when it is
            // null or not Sverm.
            SvermAntennae.Tick(Player.m_localPlayer);
            SvermRavagerForm.Tick(Player.m_localPlayer);

            if (Player.m_localPlayer == null || !IsSverm()) return;

            if (Time.time >= nextStatePublish)
            {
                // nextStatePublish starts at 0, so a Sverm player publishes on the first frame and
                // then every 5 seconds.
                nextStatePublish = Time.time + 5f;
                SvermPatches.PublishState(Player.m_localPlayer);
            }
        }
    }
}
