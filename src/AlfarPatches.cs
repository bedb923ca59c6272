/*
 * Keeps Alfar players pale, hairless and rescaled, both in play and on the character-select
 * preview, and drives the local player's Alfar powers and status effects. Hair and beard hashes
 * are zeroed before equipping, and the body material is recoloured after each colour update. In
 * play, a Player.Update postfix applies scale every frame, gives or removes the local player's
 * powers, and runs a half-second cosmetic pass. On the preview, a small component attached after
 * preview setup or profile selection runs the same cosmetic pass on its own half-second timer.
 */
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RacesOfValheim
{
    public static class AlfarPatches
    {

        /// <summary>
        /// False when the VisEquipment's object has no Player, so hair and beard on non-player
        /// models are never changed.
        /// </summary>
        private static bool IsAlfarVis(VisEquipment vis)
        {
            var player = vis.GetComponent<Player>();
            return player != null && AlfarVisuals.IsAlfarPlayer(player);
        }

        public class AlfarPreviewDriver : MonoBehaviour
        {
            private Player player;
            /// <summary>
            /// Starts at 0, so the first Update runs a pass at once; after that there is at most
            /// one pass per half second.
            /// </summary>
            private float next;

            private void Awake() => player = GetComponent<Player>();

            private void Update()
            {
                if (player == null || Time.time < next) return;
                next = Time.time + 0.5f;

                bool alfar = AlfarVisuals.IsAlfarPlayer(player);
                AlfarVisuals.ApplyScale(player, alfar);
                AlfarVisuals.ApplyEyes(player);
                if (alfar) AlfarVisuals.ApplyHairless(player);
                AlfarVisuals.SyncSkin(player, alfar);
            }
        }

        // Attach a driver to whatever Player the preview ends up using,
        // fetched by reflection each time.
        public static void AttachPreviewDriver(FejdStartup instance)
        {
            // The method is looked up with both public and non-public flags; if it is absent or
            // returns no Player, the null-conditional leaves player null and nothing is attached.
            var player = instance
                .GetType()
                .GetMethod("GetPreviewPlayer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(instance, null) as Player;
            // The component check keeps one driver per preview Player across repeated setup and
            // profile calls.
            if (player != null && player.GetComponent<AlfarPreviewDriver>() == null)
                player.gameObject.AddComponent<AlfarPreviewDriver>();
        }

        [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
        public static class Alfar_Preview_Setup_Patch
        {
            /// <summary>
            /// Last priority runs this after the other postfixes on the method, so the driver
            /// attaches to whichever Player is left at that point.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static void Postfix(FejdStartup __instance)
            {
                AttachPreviewDriver(__instance);
            }
        }

        // Selecting another profile attaches a driver too, in case the preview
        // Player was not rebuilt.
        [HarmonyPatch(typeof(FejdStartup), "SetSelectedProfile")]
        public static class Alfar_Preview_Profile_Patch
        {
            [HarmonyPriority(Priority.Last)]
            public static void Postfix(FejdStartup __instance)
            {
                AttachPreviewDriver(__instance);
            }
        }
        [HarmonyPatch(typeof(VisEquipment), "UpdateColors")]
        public static class Alfar_UpdateColors_Patch
        {
            public static void Postfix(VisEquipment __instance)
            {
                if (__instance == null || __instance.m_bodyModel == null) return;
                // Per-instance: only the Player owning this VisEquipment.
                var owner = __instance.GetComponent<Player>();
                if (owner == null || !AlfarVisuals.IsAlfarPlayer(owner)) return;

                // The grey texture goes on first, then the per-player skin colour, but the colour
                // is set only if the body shader exposes _SkinColor.
                AlfarVisuals.ApplyGreyTexture(__instance, true);
                var mat = __instance.m_bodyModel.material;
                if (mat != null && mat.HasProperty("_SkinColor"))
                    mat.SetColor("_SkinColor", AlfarVisuals.SkinFor(owner));
            }
        }

        // Hair and beard are hidden at the source: any non-empty item hash is
        // replaced with 0 for Alfar players.
        [HarmonyPatch(typeof(VisEquipment), "SetHairEquipped")]
        public static class Alfar_SetHairEquipped_Patch
        {
            public static void Prefix(VisEquipment __instance, ref int hash)
            {
                if (hash != 0 && IsAlfarVis(__instance)) hash = 0;
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetBeardEquipped")]
        public static class Alfar_SetBeardEquipped_Patch
        {
            public static void Prefix(VisEquipment __instance, ref int hash)
            {
                // Same rule as for hair; a hash that is already 0 skips the Player lookup.
                if (hash != 0 && IsAlfarVis(__instance)) hash = 0;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        public static class Alfar_PlayerUpdate_Patch
        {
            private const float CosmeticInterval = 0.5f;
            /// <summary>
            /// Per-Player due time for the next cosmetic pass; a Player with no entry gets a pass
            /// at once.
            /// </summary>
            private static readonly Dictionary<Player, float> nextCosmeticPass = new Dictionary<Player, float>();

            private static void PruneDestroyed()
            {
                var dead = new List<Player>();
                foreach (var p in nextCosmeticPass.Keys)
                    if (p == null) dead.Add(p);
                foreach (var p in dead) nextCosmeticPass.Remove(p);
            }

            public static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                bool alfar = AlfarVisuals.IsAlfarPlayer(__instance);

                // Scale is applied every frame.
                AlfarVisuals.ApplyScale(__instance, alfar);

                // Powers and status effects for the local player only.
                if (__instance == Player.m_localPlayer)
                {
                    if (alfar && !__instance.IsDead())
                    {
                        AlfarStatusEffects.Ensure(__instance);
                        AlfarPowers.Tick(__instance);
                    }
                    else
                    {
                        // Covers a local player who is dead or not Alfar: effects are removed
                        // every frame, and the archon state is cleared only while it is active.
                        AlfarStatusEffects.Remove(__instance);
                        if (AlfarArchon.Active) AlfarArchon.ForceClear(__instance);
                    }
                }

                // Throttled cosmetics.
                float due;
                bool known = nextCosmeticPass.TryGetValue(__instance, out due);
                if (!known) PruneDestroyed();
                if (!known || Time.time >= due)
                {
                    // For example, a pass at Time.time 12.3 sets the next due time to 12.8, so the
                    // frames in between skip eyes, glow, hair and skin.
                    nextCosmeticPass[__instance] = Time.time + CosmeticInterval;
                    AlfarVisuals.ApplyEyes(__instance);
                    AlfarVisuals.ApplyArchonGlow(__instance);
                    if (alfar) AlfarVisuals.ApplyHairless(__instance);
                    AlfarVisuals.SyncSkin(__instance, alfar);
                }
            }
        }
    }
}
