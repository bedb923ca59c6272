using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ItemManager = Jotunn.Managers.ItemManager;

namespace RacesOfValheim
{
    /// <summary>
    /// Helper methods for the Dvergar race
    /// </summary>
    public class DvergarRace : MonoBehaviour
    {
        public static DvergarRace Instance;

        public const string LegacyRaceId = "Dvergur";

        float lastAppliedMalus = float.NaN;
        int lastAppliedStarTier = -1;

        void Awake()
        {
            Instance = this;
        }

        public void CreateModAssets()
        {
            DvergarStatusEffects.RegisterStatusEffects();
            DvergarBanco.Register();
            DvergarBotte.Register();
        }

        /// <summary>
        /// Rewrites the legacy race id to the current one, both in the player's
        /// custom data and on the player's ZDO.
        /// </summary>
        public static void MigrateLegacyRaceId(Player player)
        {
            if (player == null || player.m_customData == null)
            {
                return;
            }

            string raceId;
            if (!player.m_customData.TryGetValue("Race", out raceId) || raceId != LegacyRaceId)
            {
                return;
            }

            player.m_customData["Race"] = "Dvergar";

            ZNetView netView = player.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid())
            {
                netView.GetZDO().Set("RacesOfValheim_Race", "Dvergar");
            }

            Jotunn.Logger.LogInfo("[Dvergar] Migrated '" + LegacyRaceId + "' to 'Dvergar' for " + player.GetPlayerName() + ".");
        }

        /// <summary>
        /// Determines whether the active player has this race selected
        /// </summary>
        /// <returns></returns>
        public static bool IsDvergar()
        {
            return Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey("Race") && Player.m_localPlayer.m_customData["Race"] == "Dvergar";
        }

        private void Update()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return;
            }

            bool isDvergar = IsDvergar();

            // Re-apply cosmetics every frame in case a visuals update skipped the patches.
            DvergarVisuals.ApplyHood(localPlayer);
            DvergarVisuals.ApplyEyes(localPlayer);

            // Refresh the food-derived health when the malus changes — covers login,
            // race switches and progression-state changes.
            float desiredMalus = isDvergar ? DvergarProgression.Current.HealthMalus : 0f;
            if (!Mathf.Approximately(desiredMalus, lastAppliedMalus))
            {
                // lastAppliedMalus starts as NaN so the first frame always refreshes.
                lastAppliedMalus = desiredMalus;
                Traverse.Create(localPlayer).Method("UpdateFood", new object[] { 0f, true }).GetValue();
            }

            if (!isDvergar || localPlayer.IsDead())
            {
                return;
            }

            // Keep the Dvergar stat status effect alive.
            int progressionState = BossProgressionManager.GetCurrentProgressionState();
            if (DvergarStatusEffects.StatsSE != null)
            {
                int hash = "SE_DvergarStats".GetStableHashCode();
                if (!localPlayer.GetSEMan().HaveStatusEffect(hash))
                {
                    localPlayer.GetSEMan().AddStatusEffect(hash, resetTime: true, 0, 0f, -1);
                }
            }

            // Mirror the state to the player's ZDO so other clients/HUD can read it.
            ZNetView view = localPlayer.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set("RacesOfValheim_DvergarState", progressionState);
            }

            // Refresh the colours when progression crosses a star boundary.
            int tier = DvergarVisuals.GetStarTier(progressionState);
            if (tier != lastAppliedStarTier)
            {
                lastAppliedStarTier = tier;
                VisEquipment visEquip = localPlayer.GetComponent<VisEquipment>();
                if (visEquip != null)
                {
                    Traverse.Create(visEquip).Method("UpdateColors").GetValue();
                }
            }

            // Drive the Runic powers from the local player's sim.
            DvergarAbilities.Tick(localPlayer, progressionState);
        }
    }
}
