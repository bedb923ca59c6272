/*
 * Shared helpers that the form attacks call: line-of-sight tests from the eye and the attack point
 * against world cover, adrenaline and skill gains for the local player, and stamina spending that
 * honours equipment, status effects and skill. It also keeps a name-keyed cache of creature attack
 * items and logs hits when a debug setting is on. A prefix on Player.SetControls empties movement
 * input while the shared attacking flag is set, and clears the flag once no form remains.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RacesOfValheim
{
    /// <summary>
    /// Shared mechanics for the forms that swing their own weapon: reach
    /// checks, adrenaline, skill, the stamina cost of attacking, and logging.
    /// </summary>
    internal static class FormMelee
    {
        // What blocks a swing's line to its target: world, terrain and pieces.
        private static readonly int CoverMask = LayerMask.GetMask(
            "Default", "static_solid", "terrain", "piece");
        private static readonly RaycastHit[] rayHits = new RaycastHit[16];

        /// <summary>
        /// A swing reaches the target if the line from the eye to its centre, or
        /// from the attack point to its nearest point, is not stopped by terrain
        /// or pieces.
        /// </summary>
        public static bool CanReach(Vector3 eye, Vector3 attackPoint, Collider hit, IDestructible target, out string blockedBy)
        {
            // Example: a tall target whose centre is hidden behind a low wall can still be reached
            // through its point nearest the attack point. Only the first test's blocker is
            // reported.
            Bounds b = hit.bounds; // Eye to target centre, then attack point to the nearest point
            if (Clear(eye, b.center, target, out blockedBy))
                return true;
            return Clear(attackPoint, b.ClosestPoint(attackPoint), target, out _);
        }

        private static bool Clear(Vector3 from, Vector3 to, IDestructible target, out string blockedBy)
        {
            blockedBy = null;
            Vector3 dir = to - from;
            float dist = dir.magnitude;
            // Endpoints less than 1 cm apart cannot be blocked, and this also keeps dir / dist
            // from dividing by nearly zero.
            if (dist < .01f)
                return true;
            int n = Physics.RaycastNonAlloc(from, dir / dist, rayHits, dist, CoverMask);
            // RaycastNonAlloc results are not sorted by distance, so any collider on the segment
            // that is not the target blocks the line, whichever one is nearest.
            for (int i = 0; i < n; i++)
            {
                Collider c = rayHits[i].collider;
                if (c == null)
                    continue;
                if (c.GetComponentInParent<IDestructible>() == target)
                    continue; // not cover, still hit
                blockedBy = c.name;
                return false;
            }
            return true;
        }

        public static void LogMiss(string form, Collider hit, string reason)
        {
            if (!DebugConfig.LogFormHits.Value)
                return;
            Jotunn.Logger.LogInfo($"[FenrirForm] {form} swing skipped '{hit.name}' (layer {LayerMask.LayerToName(hit.gameObject.layer)}): {reason}.");
        }

        // Adrenaline for the local player when a form hits another creature, as an
        // unarmed hit would give, scaled by the target and the swing.
        public static void GrantAdrenaline(IDestructible target, float scale = 1f)
        {
            Player p = Player.m_localPlayer;
            // Nothing is granted for targets that are not characters, such as pieces, or for the
            // player hitting itself.
            if (p == null || !(target is Character targetChar) || targetChar == p)
                return;
            // The unarmed attack's adrenaline, scaled while in a form.
            ItemDrop unarmed = p.m_unarmedWeapon;
            // Falls back to 1 per hit when the player has no unarmed weapon. Example: 2 per hit, a
            // form multiplier of 1.5, a target multiplier of 1 and a scale of 0.5 give 1.5
            // adrenaline.
            float perHit = unarmed != null ? unarmed.m_itemData.m_shared.m_attack.m_attackAdrenaline : 1f;
            if (FenrirForms.LocalInForm(p))
                perHit *= FenrirConfig.FormAdrenalineMultiplier.Value;
            p.AddAdrenaline(perHit * targetChar.m_enemyAdrenalineMultiplier * scale);
        }

        // Raises the local player's skill.
        public static void RaiseSkill(Skills.SkillType skill, float amount = 1f)
        {
            Player p = Player.m_localPlayer;
            if (p == null || amount <= 0f) return;
            p.RaiseSkill(skill, amount);
        }

        /// <summary>
        /// Applies the equipment and status effect modifiers and the skill factor
        /// to a raw cost, then spends it. Refusal flashes the bar the way
        /// vanilla's own attacks do.
        /// </summary>
        public static bool TrySpendStamina(Player player, float baseCost, Skills.SkillType skill)
        {
            // Checked before MarkAttack, so a refused swing by a staggering player is never marked
            // as an attack.
            if (player != null && player.IsStaggering())
                return false; // fell: no attacking until back up
            // Every call that gets past the stagger check marks an attack, even when the spend
            // then fails for lack of stamina.
            FormStagger.MarkAttack();
            if (player == null || baseCost <= 0f)
                return true;

            // Modified cost = cost + cost * equipped modifier, then status effects and the skill factor.
            float cost = baseCost * (1f + player.GetEquipmentAttackStaminaModifier());
            player.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
            cost -= cost * 0.33f * player.GetSkillFactor(skill);
            if (cost <= 0f)
                return true; // a free swing

            // The extra 0.1 is a margin, so the player must hold a little more than the cost for
            // the swing to go ahead.
            if (!player.HaveStamina(cost + 0.1f))
            {
                // Out of stamina: flash the bar for the local player.
                if (player == Player.m_localPlayer && Hud.instance != null)
                    Hud.instance.StaminaBarEmptyFlash();
                return false;
            }
            player.UseStamina(cost);
            return true;
        }

        // The shared data of a creature's attack item prefab, cached by name;
        // null if the prefab has no item.
        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> weapons
            = new Dictionary<string, ItemDrop.ItemData.SharedData>();

        public static ItemDrop.ItemData.SharedData CreatureWeapon(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) // no name to swing with
                return null;
            // A cached null is returned as well, so a missing prefab is looked up and warned about
            // only once per name.
            if (weapons.TryGetValue(prefabName, out ItemDrop.ItemData.SharedData cached))
                return cached;
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            ItemDrop.ItemData.SharedData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared == null)
                Jotunn.Logger.LogWarning($"[FormMelee] No attack item '{prefabName}'; that swing stays silent.");
            weapons[prefabName] = shared;
            return shared;
        }

        public static void LogHit(string form, IDestructible target, float damage)
        {
            if (!DebugConfig.LogFormHits.Value)
                return;
            // The Unity null check also covers a destroyed target, which then falls back to
            // ToString.
            string name = target is MonoBehaviour mb && mb != null ? mb.name : target.ToString();
            Jotunn.Logger.LogInfo($"[FenrirForm] {form} swing hit '{name}' for {damage:0}.");
        }

        public static void LogSwing(string form, int candidates)
        {
            if (!DebugConfig.LogFormHits.Value)
                return;
            Jotunn.Logger.LogInfo($"[FenrirForm] {form} swing: {candidates} collider(s) in reach.");
        }
    }

    /// <summary>
    /// While the local player attacks in a form, movement, jump, crouch and
    /// dodge input are dropped.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class Fenrir_FormHoldStill_Patch
    {
        public static void Prefix(Player __instance, ref Vector3 __0, ref bool jump, ref bool crouch, ref bool dodge)
        {
            // Input for other players, or while no attack is flagged, passes through untouched.
            if (__instance != Player.m_localPlayer || !FenrirForms.LocalAttacking)
                return;
            if (!FenrirForms.LocalInForm(__instance))
            {
                FenrirForms.LocalAttacking = false; // the form is gone
                return;
            }
            // The first argument is the movement direction, bound by position through __0.
            __0 = Vector3.zero;
            jump = false;
            crouch = false;
            dodge = false;
        }
    }
}
