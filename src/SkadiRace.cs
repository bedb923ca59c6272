/*
 * Runs the Skadi race's abilities for the local player. Each frame, Update checks the race and
 * syncs a stats status effect to the boss-progression tier, then runs the frost aura, the eitr
 * regen boost, the cold spell and the three form keys. CreateModAssets registers the status
 * effects that Update, the cooldown icons and the form timer later look up by hashed name, so
 * those lookups find nothing until it has run. Casting goes HandleColdSpell then
 * ColdSpellKickCoroutine; transforming goes TryTransformWithRules, TransformRoutine,
 * ExecuteTransformation and StartFormTimer; reverting goes RevertToHumanRoutine then
 * ExecuteReversion, which starts the form cooldown. The isTransformed, isTransformingSequence,
 * currentTransformation, activeRules and formExpireTime fields carry form state between these
 * steps, and HardResetForReset clears them all at once.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;
using static RacesOfValheim.SkadiProgression;
using Jotunn.Utils;
using System.Collections.Generic;
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace RacesOfValheim
{
    /// <summary>
    /// A MonoBehaviour whose Update does all per-frame work; every path acts on
    /// Player.m_localPlayer rather than on the object the component sits on.
    /// </summary>
    public class SkadiRace : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if more than one component wakes, the last one wins.
        /// </summary>
        public static SkadiRace Instance;
        /// <summary>
        /// Static handles to registered status effects, filled by CreateModAssets; Update hashes
        /// skadiCurseSE's name to find the live copy on the player.
        /// </summary>
        public static SE_SkadiStats skadiCurseSE;
        public static SE_FormCooldown skadiCdSE;
        public static SE_SkadiForm skadiFormSE;

        private float auraTimer = 0f;
        /// <summary>
        /// Time.time of the last paid cast. HandleColdSpell measures the cooldown against it; the
        /// tray icon only displays that cooldown.
        /// </summary>
        private float lastSpellTime = 0f;

        /// <summary>
        /// Each property reads its config entry on every access, so a changed setting applies on
        /// the next cast.
        /// </summary>
        private static float SPELL_STAMINA_COST => SkadiConfig.SpellStaminaCost.Value;
        private static float SPELL_COOLDOWN => SkadiConfig.SpellCooldown.Value;
        private static float IMPROVED_SPELL_COOLDOWN => SkadiConfig.ImprovedSpellCooldown.Value;
        private static float SPELL_BASE_DAMAGE => SkadiConfig.SpellBaseDamage.Value;
        private static float SPELL_DAMAGE_PER_STATE => SkadiConfig.SpellDamagePerState.Value;
        private static int IMPROVED_SPELL_SHARDS => SkadiConfig.ImprovedSpellShards.Value;
        private static float IMPROVED_SPELL_DAMAGE_BUDGET => SkadiConfig.ImprovedSpellDamageBudget.Value;
        
        // Native Status Effect Names
        public const string SPELL_COOLDOWN_SE = "SE_SkadiSpellCooldown";
        /// <summary>
        /// These names are both the registered ScriptableObject names and, once hashed, the keys
        /// ApplyCooldownIcon hands to SEMan. Renaming only one side stops the icon from appearing.
        /// </summary>
        public const string ATTACK_COOLDOWN_SE = "SE_SkadiAttackCooldown";

        /// <summary>
        /// The creature Visual cloned under the player while in a form; destroyed on reversion.
        /// </summary>
        private GameObject currentTransformation = null;
        /// <summary>
        /// Becomes true only after ExecuteTransformation cloned a Visual. It decides whether a form
        /// key enters a form or leaves it.
        /// </summary>
        private bool isTransformed = false;
        /// <summary>
        /// True while a transform or revert coroutine runs. Update returns early on it, so neither
        /// expiry nor a form key can start a second routine mid-animation.
        /// </summary>
        private bool isTransformingSequence = false;
        /// <summary>
        /// Rules of the form being entered. ExecuteReversion reads its CooldownMinutes to start the
        /// cooldown and then clears it.
        /// </summary>
        private SkadiProgression.FormRules activeRules = null;
        /// <summary>
        /// Time.time at which the current form ends; 0 means no expiry is pending, either because
        /// the form is permanent or because the expiry was already handled.
        /// </summary>
        private float formExpireTime = 0f;
        /// <summary>
        /// Holds only the latest routine started through RunFormRoutine, which HardResetForReset
        /// stops.
        /// </summary>
        private Coroutine formRoutine;
        
        // Frost Aura visual effect
        private float lastAuraTime = 0f;
        /// <summary>
        /// Created lazily by EnsureFrostAuraVFX as a child of the player, then toggled rather than
        /// recreated.
        /// </summary>
        private GameObject frostAuraVFX;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Registers five status effects with Jotunn: the stats curse, the form cooldown, the form
        /// timer and two ability cooldowns. Icons fall back from a preferred trophy or staff to the
        /// hatchling trophy or dragon icon, so a missing prefab leaves an icon null instead of
        /// failing.
        /// </summary>
        public void CreateModAssets()
        {
            SkadiFrostHeart.Register();
            SkadiGolem.Register();

            // SE_SkadiStats creation and registration
            var skadiStatsSE = ScriptableObject.CreateInstance<SE_SkadiStats>();
            skadiStatsSE.name = "SE_SkadiStats";
            skadiStatsSE.m_name = "$rov_se_skadi_stats_name";

            // Uses the first icon of the hatchling trophy; if the prefab or its icon array is
            // missing, the effect has no icon.
            GameObject trophyPrefab = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyHatchling")?.gameObject;
            if (trophyPrefab != null)
            {
                var trophyDrop = trophyPrefab.GetComponent<ItemDrop>();
                if (trophyDrop != null && trophyDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    skadiStatsSE.m_icon = trophyDrop.m_itemData.m_shared.m_icons[0];
                }
            }

            var customSE = new CustomStatusEffect(skadiStatsSE, false);
            ItemManager.Instance.AddStatusEffect(customSE);
            // Takes the effect back out of the CustomStatusEffect wrapper, so Update works with
            // the registered object.
            skadiCurseSE = customSE.StatusEffect as SE_SkadiStats;

            // Create and register dragon form status effects and cooldown indicators
            Sprite dragonIcon = GetItemIcon("TrophyDragonQueen") ?? GetItemIcon("TrophyHatchling");

            skadiCdSE = ScriptableObject.CreateInstance<SE_FormCooldown>();
            // The strings "SE_SkadiCooldown" and "SE_SkadiForm" are hashed again as literals
            // elsewhere in this class, so these names must stay identical.
            skadiCdSE.name = "SE_SkadiCooldown";
            skadiCdSE.m_name = "$rov_se_skadi_formcd_name";
            skadiCdSE.m_icon = dragonIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(skadiCdSE, false));

            skadiFormSE = ScriptableObject.CreateInstance<SE_SkadiForm>();
            skadiFormSE.name = "SE_SkadiForm";
            skadiFormSE.m_name = "$rov_se_skadi_form_name";
            skadiFormSE.m_tooltip = "$rov_se_skadi_form_tooltip";
            skadiFormSE.m_icon = dragonIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(skadiFormSE, false));

            // Both ability cooldowns share one type and differ only by name, tooltip and icon.
            var spellCdSE = ScriptableObject.CreateInstance<SE_SkadiAbilityCooldown>();
            spellCdSE.name = SPELL_COOLDOWN_SE;
            spellCdSE.m_name = "$rov_se_skadi_coldspellcd_name";
            spellCdSE.m_tooltip = "$rov_se_skadi_coldspellcd_tooltip";
            spellCdSE.m_icon = GetItemIcon("StaffIceShards") ?? dragonIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(spellCdSE, false));

            var attackCdSE = ScriptableObject.CreateInstance<SE_SkadiAbilityCooldown>();
            attackCdSE.name = ATTACK_COOLDOWN_SE;
            attackCdSE.m_name = "$rov_se_skadi_dragonattackcd_name";
            attackCdSE.m_tooltip = "$rov_se_skadi_dragonattackcd_tooltip";
            attackCdSE.m_icon = GetItemIcon("TrophyHatchling") ?? dragonIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(attackCdSE, false));
        }

        // Shows the cooldown (with its countdown) in the top-right status-effect tray.
        public static void ApplyCooldownIcon(string effectName, float seconds)
        {
            // Zero or negative seconds show nothing. Removing the effect and re-adding it with
            // resetTime restarts the countdown even if the icon is already showing. The TTL is
            // then set on whatever instance GetStatusEffect returns, so passing 8 shows an 8 s
            // countdown.
            if (Player.m_localPlayer == null || seconds <= 0f) return;
            int hash = effectName.GetStableHashCode();
            SEMan sem = Player.m_localPlayer.GetSEMan();
            sem.RemoveStatusEffect(hash, quiet: true);
            sem.AddStatusEffect(hash, resetTime: true, 0, 0f);
            StatusEffect se = sem.GetStatusEffect(hash);
            if (se != null) se.m_ttl = seconds;
        }

        /// <summary>
        /// Returns the first icon from an item prefab's shared data, or null when the prefab, its
        /// ItemDrop or any icon is missing, which lets callers chain ?? fallbacks.
        /// </summary>
        private static Sprite GetItemIcon(string prefabName)
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName)?.gameObject;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return (drop != null && drop.m_itemData.m_shared.m_icons.Length > 0) ? drop.m_itemData.m_shared.m_icons[0] : null;
        }

        public bool IsSkadi() { return IsLocalSkadi(); }

        /// <summary>
        /// The race is read from the player's custom data on every call; a missing "Race" key
        /// counts as not Skadi, and the comparison is case-sensitive.
        /// </summary>
        public static bool IsLocalSkadi()
        {
            return Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey("Race") && Player.m_localPlayer.m_customData["Race"] == "Skadi";
        }

        private void Update()
        {
            // Everything below dereferences the local player, which IsSkadi has just confirmed is
            // non-null.
            if (!IsSkadi()) return;

            // Dying in a form reverts at once without the shrink animation, and ExecuteReversion
            // still starts the form cooldown.
            if (Player.m_localPlayer.IsDead() && isTransformed)
            {
                ExecuteReversion();
            }

            // One rules object for the current progression state drives the passives below; the
            // form keys fetch their own rules further down.
            SkadiProgression.FormRules rules = SkadiProgression.GetRules(BossProgressionManager.GetCurrentProgressionState());

            // Sync base curses and buffs based on boss progression
            if (skadiCurseSE != null)
            {
                int seHash = skadiCurseSE.name.GetStableHashCode();
                SEMan sem = Player.m_localPlayer.GetSEMan();
                // Both the registered effect and the player's live copy receive the rules, and the
                // effect is re-added whenever the player lacks it, so the curse follows tier
                // changes from the next frame on.
                skadiCurseSE.UpdateStats(rules);
                if (!sem.HaveStatusEffect(seHash))
                {
                    sem.AddStatusEffect(seHash, true, 0, 0f);
                }
                SE_SkadiStats instance = sem.GetStatusEffect(seHash) as SE_SkadiStats;
                if (instance != null)
                {
                    instance.UpdateStats(rules);
                }
            }

            // Frost Aura: visual effect plus periodic frost damage to nearby enemies
            if (rules.FrostAura)
            {
                EnsureFrostAuraVFX(true);
                // Damage is time-gated while the visual runs every frame: an interval of 2 at 60
                // fps ticks once every 120 frames. lastAuraTime starts at 0, so the first tick
                // comes as soon as Time.time passes one interval.
                if (Time.time - lastAuraTime >= SkadiConfig.AuraTickInterval.Value)
                {
                    // Apply damage per tick
                    ApplyColdAura();
                    lastAuraTime = Time.time;
                }
            }
            else
            {
                EnsureFrostAuraVFX(false);
            }

            // Extra passive eitr regen when the rules grant a multiplier
            if (rules.EitrRegenMultiplier > 1f && !Player.m_localPlayer.IsDead())
            {
                // Reaches the player's private eitr regen timer through Harmony's Traverse. Only a
                // positive timer is lowered, by deltaTime × (multiplier − 1): a multiplier of 3
                // with a 0.02 s frame takes an extra 0.04 off each frame. Any reflection failure
                // is swallowed so Update carries on.
                try
                {
                    // Traverse the private m_eitrRegenTimer field
                    Traverse eitrTimerTraverse = Traverse.Create(Player.m_localPlayer).Field("m_eitrRegenTimer");
                    if (eitrTimerTraverse.FieldExists())
                    {
                        float currentTimer = eitrTimerTraverse.GetValue<float>();
                        // Reduce the timer based on the multiplier to increase regen rate
                        if (currentTimer > 0f)
                        {
                            float regenBoostFactor = rules.EitrRegenMultiplier - 1f;
                            if (regenBoostFactor > 0f)
                            {
                                float newTimer = currentTimer - (Time.deltaTime * regenBoostFactor);
                                eitrTimerTraverse.SetValue(newTimer);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }

            // Cold spell
            if (rules.ColdSpell && RaceInput.Allowed)
            {
                // The spell path runs only when the tier grants it and race input is free;
                // otherwise a key press is only logged, once per distinct reason.
                HandleColdSpell(rules);
            }
            else if (ColdSpellKeyPressed())
            {
                // State the gate that turned the key down, each distinct reason once.
                ColdSpellBail(!rules.ColdSpell
                    ? $"the tier does not grant it - state {BossProgressionManager.GetCurrentProgressionState()}, needs 2"
                    : "RaceInput.Allowed is false - a GUI has the input");
            }

            // Expiry and form keys wait while a transform or revert animation runs.
            if (isTransformingSequence) return;

            // Check transformation expiration
            if (isTransformed && formExpireTime > 0f && Time.time >= formExpireTime)
            {
                // Clearing the expiry first stops the following frames from starting another
                // revert while this one plays.
                formExpireTime = 0f;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skadi_dragon_form_fades"));
                RunFormRoutine(RevertToHumanRoutine());
                return;
            }

            // Form keys are ignored while a GUI holds input, but the expiry check above has
            // already run.
            if (!RaceInput.Allowed) return;

            int state = BossProgressionManager.GetCurrentProgressionState();

            // Transformation shortcuts
            if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.DrakeFormKey.Value))
            {
                // Each key fetches its own rules for the state. TryTransformWithRules ignores a
                // None form, and while in a form any of the three keys reverts, whichever form was
                // taken.
                SkadiProgression.FormRules rulesG = SkadiProgression.GetGKeyRules(state);
                TryTransformWithRules(rulesG);
            }
            else if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.ModerFormKey.Value))
            {
                SkadiProgression.FormRules rulesH = SkadiProgression.GetHKeyRules(state);
                TryTransformWithRules(rulesH);
            }
            else if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.FaderFormKey.Value))
            {
                SkadiProgression.FormRules rulesJ = SkadiProgression.GetJKeyRules(state);
                TryTransformWithRules(rulesJ);
            }
        }

        /// <summary>
        /// Logs a prefab's animator parameter names and types, the attack animation and projectile
        /// of each default and random weapon on its Humanoid, and every ZSFX object, including
        /// inactive children. Null weapon entries and weapons without an ItemDrop are skipped.
        /// </summary>
        private void DumpPrefabDebugInfo(string prefabName)
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning(prefabName + " prefab not found!");
                return;
            }

            Jotunn.Logger.LogInfo("=== " + prefabName.ToUpper() + " DEBUG INFO ===");

            // 1. Dump Animator Parameters
            Animator animator = prefab.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                Jotunn.Logger.LogInfo("--- Animator Parameters ---");
                foreach (var param in animator.parameters)
                {
                    Jotunn.Logger.LogInfo($"Param: {param.name} (Type: {param.type})");
                }
            }

            // 2. Dump Weapon & Projectile Info
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                Jotunn.Logger.LogInfo("--- Weapons (Default Items) ---");
                if (humanoid.m_defaultItems != null)
                {
                    foreach (GameObject weaponPrefab in humanoid.m_defaultItems)
                    {
                        if (weaponPrefab == null) continue;
                        ItemDrop itemDrop = weaponPrefab.GetComponent<ItemDrop>();
                        if (itemDrop != null)
                        {
                            var shared = itemDrop.m_itemData.m_shared;
                            Attack attack = shared.m_attack;
                            Jotunn.Logger.LogInfo("Weapon Prefab: " + weaponPrefab.name);
                            Jotunn.Logger.LogInfo(" - Attack Anim: " + attack.m_attackAnimation);
                            if (attack.m_attackProjectile != null)
                                Jotunn.Logger.LogInfo(" - Projectile: " + attack.m_attackProjectile.name);
                        }
                    }
                }

                Jotunn.Logger.LogInfo("--- Random Weapons ---");
                if (humanoid.m_randomWeapon != null)
                {
                    foreach (GameObject weaponPrefab in humanoid.m_randomWeapon)
                    {
                        if (weaponPrefab == null) continue;
                        ItemDrop itemDrop = weaponPrefab.GetComponent<ItemDrop>();
                        if (itemDrop != null)
                        {
                            Attack attack = itemDrop.m_itemData.m_shared.m_attack;
                            Jotunn.Logger.LogInfo("Random Weapon Prefab: " + weaponPrefab.name);
                            Jotunn.Logger.LogInfo(" - Attack Anim: " + attack.m_attackAnimation);
                            if (attack.m_attackProjectile != null)
                                Jotunn.Logger.LogInfo(" - Projectile: " + attack.m_attackProjectile.name);
                        }
                    }
                }
            }

            // 3. Dump All ZSFX / Sound names
            ZSFX[] sfxList = prefab.GetComponentsInChildren<ZSFX>(true);
            Jotunn.Logger.LogInfo("--- Sounds (ZSFX) ---");
            foreach (var sfx in sfxList)
            {
                Jotunn.Logger.LogInfo("Sound: " + sfx.gameObject.name);
            }

            Jotunn.Logger.LogInfo("=== END " + prefabName.ToUpper() + " DEBUG INFO ===");
        }
        // Log lines already written for the cold spell, so each distinct one appears once.
        private static readonly HashSet<string> coldSpellBails = new HashSet<string>();

        /// <summary>
        /// A raw check on the main key only, used to explain why a press did nothing; an unbound
        /// key (None) never counts as pressed.
        /// </summary>
        private static bool ColdSpellKeyPressed()
        {
            KeyCode key = SkadiConfig.ColdSpellKey.Value.MainKey;
            return key != KeyCode.None && Input.GetKeyDown(key);
        }

        // One log line per distinct step.
        private static void ColdSpellStep(string step)
        {
            // Steps share the bail set, but the "step:" prefix keeps a step from silencing a bail
            // with the same wording. The set is static and only ever grows.
            if (!coldSpellBails.Add("step:" + step))
            {
                return;
            }

            Jotunn.Logger.LogInfo("[Skadi] Cold Spell: " + step + ".");
        }

        // Identifies a prefab by its path, whether it is a root, and the components it carries.
        private static string Describe(GameObject prefab)
        {
            // Builds the hierarchy path by walking parents up to the root, so a Visual under
            // Hatchling reads "Hatchling/Visual". It then lists the component type names, skipping
            // Transform and null components.
            if (prefab == null) return "null";

            string path = prefab.name;
            for (Transform parent = prefab.transform.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            var componentNames = new List<string>();
            foreach (Component component in prefab.GetComponents<Component>())
            {
                if (component == null || component is Transform) continue;
                componentNames.Add(component.GetType().Name);
            }

            return $"{path}' root={prefab.transform.parent == null} carries=[{string.Join(", ", componentNames.ToArray())}]";
        }

        private static void ColdSpellBail(string reason)
        {
            // Returns if this exact text was already logged. Texts that embed numbers, like the
            // cooldown remainder, differ between readings and so log again.
            if (!coldSpellBails.Add(reason))
            {
                return;
            }

            Jotunn.Logger.LogInfo("[Skadi] Cold Spell key pressed but not cast: " + reason + ".");
        }

        // Checks the gates, pays stamina, starts the cooldown and wind-up animation,
        // then fires the shards from a coroutine.
        private void HandleColdSpell(SkadiProgression.FormRules rules)
        {
            // pressed is used only to explain refusals; the cast itself fires on
            // IsDownIgnoringHeldKeys or the pad. The gates run in the order dead, in a form, place
            // mode, so the first failing one is the reason logged.
            bool pressed = ColdSpellKeyPressed();

            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                if (pressed) ColdSpellBail("the player is dead");
                return;
            }
            if (isTransformed)
            {
                if (pressed) ColdSpellBail("you are in a dragon form");
                return;
            }
            // Building beats casting.
            if (Player.m_localPlayer.InPlaceMode())
            {
                if (pressed) ColdSpellBail("a hammer, hoe or cultivator is in hand");
                return;
            }

            bool keyDown = RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.ColdSpellKey.Value);
            // && binds tighter than ||, so this reads keyDown || (pad attack 2 && empty hands).
            // The keyboard key casts whatever is held; the pad needs both hands empty.
            if (keyDown || RaceInput.PadAttackDown(2) && PadCastsColdSpell(Player.m_localPlayer))
            {
                // The improved spell has its own cooldown.
                float effectiveCooldown = rules.ImprovedColdSpell ? IMPROVED_SPELL_COOLDOWN : SPELL_COOLDOWN;
                // With a cooldown of 8, a last cast at 100 and a press at 105, this logs "3.0s
                // left of 8s". The cooldown counts from the press, not from when shards fire, and
                // uses the improved value whenever the tier grants the improved spell.
                if (Time.time - lastSpellTime < effectiveCooldown)
                {
                    // Stated once per distinct reading.
                    ColdSpellBail($"it is on cooldown - {effectiveCooldown - (Time.time - lastSpellTime):F1}s left of {effectiveCooldown:F0}s");
                    return;
                }
                // A stamina shortage shows a centre message instead of a log line; nothing is paid
                // or started.
                if (!Player.m_localPlayer.HaveStamina(SPELL_STAMINA_COST))
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skadi_not_enough_stamina"));
                    return;
                }

                // Stamina, cooldown time and tray icon are all committed before the 0.4 s wind-up,
                // so dying during the wind-up still costs the cast.
                Player.m_localPlayer.UseStamina(SPELL_STAMINA_COST);
                lastSpellTime = Time.time;
                ApplyCooldownIcon(SPELL_COOLDOWN_SE, effectiveCooldown);

                // Wind-up animation.
                ZSyncAnimation zsa = Traverse.Create(Player.m_localPlayer).Field<ZSyncAnimation>("m_zanim").Value;
                if (zsa != null)
                {
                    RaceInput.SuppressGuardianPowerBriefly(2f);
                    zsa.SetTrigger("gpower");
                }

                // The "cast" key means only the first successful cast is logged.
                if (coldSpellBails.Add("cast"))
                {
                    Jotunn.Logger.LogInfo("[Skadi] Cold Spell cast.");
                }

                StartCoroutine(ColdSpellKickCoroutine(rules));
            }
            else if (pressed)
            {
                // Reached when the raw key went down but the held-key check refused it.
                ColdSpellBail($"'{SkadiConfig.ColdSpellKey.Value.MainKey}' went down but "
                    + "IsDownIgnoringHeldKeys refused it");
            }
        }

        // The pad casts only with nothing in either hand and no build tool out.
        public static bool PadCastsColdSpell(Player player)
        {
            // Both hand slots are private fields read through Traverse; a null player also returns
            // false.
            if (player == null || player.InPlaceMode()) return false;

            Traverse traverse = Traverse.Create(player);
            return traverse.Field<ItemDrop.ItemData>("m_rightItem").Value == null
                   && traverse.Field<ItemDrop.ItemData>("m_leftItem").Value == null;
        }

        // Lets the wind-up pose read before the projectile appears, then fires.
        private IEnumerator ColdSpellKickCoroutine(SkadiProgression.FormRules rules)
        {
            // The player is checked again after the wait, since they may have died or left during
            // it.
            yield return new WaitForSeconds(0.4f);
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) yield break;

            ColdSpellStep("resolving 'StaffIceShards'");
            // Shards borrow StaffIceShards: its projectile is the fallback prefab, and its
            // velocity and item data feed every Setup call, so nothing fires without it.
            GameObject staffPrefab = PrefabManager.Cache.GetPrefab<GameObject>("StaffIceShards");
            if (staffPrefab == null)
            {
                ColdSpellStep("'StaffIceShards' did not resolve - no shards fired");
                yield break;
            }

            ItemDrop staffDrop = staffPrefab.GetComponent<ItemDrop>();
            if (staffDrop == null)
            {
                ColdSpellStep("'StaffIceShards' has no ItemDrop - no shards fired");
                yield break;
            }

            // The improved spell uses the dedicated cold projectile when it resolves;
            // otherwise the staff's own projectile is used.
            string chosenPrefabName = rules.ImprovedColdSpell ? "hatchling_cold_projectile" : null;
            // If hatchling_cold_projectile does not resolve, the staff's projectile is used
            // without a separate log line; the step log only says either could have been used.
            GameObject projPrefab = null;
            if (chosenPrefabName != null)
            {
                projPrefab = PrefabManager.Cache.GetPrefab<GameObject>(chosenPrefabName);
            }
            if (projPrefab == null)
            {
                projPrefab = staffDrop.m_itemData.m_shared.m_attack.m_attackProjectile;
            }

            if (projPrefab == null)
            {
                ColdSpellStep("no projectile prefab at all - no shards fired");
                yield break;
            }
            ColdSpellStep($"projectile chosen from {(chosenPrefabName != null ? $"'{chosenPrefabName}' or the staff" : "the staff")}");

            // With base 10, 5 per state and state 3, totalDamage is 25. The plain spell fires one
            // 25-frost shard; the improved one with 5 shards and a budget of 1.5 makes 37.5, so
            // 7.5 per shard. A shard count of zero or less fires nothing.
            int count = rules.ImprovedColdSpell ? IMPROVED_SPELL_SHARDS : 1;
            int state = BossProgressionManager.GetCurrentProgressionState();
            float totalDamage = SPELL_BASE_DAMAGE + SPELL_DAMAGE_PER_STATE * state;

            // With several shards the damage budget multiplier applies, split across the shards.
            if (count > 1)
            {
                totalDamage *= IMPROVED_SPELL_DAMAGE_BUDGET;
            }
            float shardDamage = totalDamage / count;

            for (int i = 0; i < count; i++)
            {
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) break;

                Vector3 dir;
                // Extra shards tilt by up to 5 degrees in pitch and yaw around the look direction;
                // the first always flies straight.
                if (rules.ImprovedColdSpell)
                {
                    // First shard straight, the rest spread slightly
                    Vector3 baseDir = Player.m_localPlayer.GetLookDir();
                    dir = i == 0 ? baseDir : Quaternion.Euler(UnityEngine.Random.Range(-5f, 5f), UnityEngine.Random.Range(-5f, 5f), 0f) * baseDir;
                }
                else
                {
                    dir = Player.m_localPlayer.GetLookDir();
                }

                // The shard spawns 1.4 m above the player's position and 0.6 m ahead along its own
                // direction.
                Vector3 spawnPos = Player.m_localPlayer.transform.position + Vector3.up * 1.4f + dir * 0.6f;

                ColdSpellStep($"instantiating shard {i + 1} of {count}");
                GameObject proj = UnityEngine.Object.Instantiate(projPrefab, spawnPos, Quaternion.LookRotation(dir));
                ColdSpellStep("shard instantiated");

                // Log which staff and projectile prefabs were used.
                if (i == 0)
                {
                    ColdSpellStep($"staff was '{Describe(staffPrefab)}");
                    ColdSpellStep($"projectile was '{Describe(projPrefab)}");
                }

                // An instance without a Projectile component is still spawned, but it gets no
                // damage or owner.
                Projectile projectile = proj.GetComponent<Projectile>();
                if (projectile != null)
                {
                    HitData hitData = new HitData();
                    hitData.m_damage.m_frost = shardDamage;
                    hitData.SetAttacker(Player.m_localPlayer);
                    // One spell, `count` projectiles: the tag scales its levelling too.
                    SkadiMagicSkill.TagCast(hitData, count);

                    // Velocity is the shot direction times the staff's projectile speed, and the
                    // staff's item data is passed as the firing item.
                    projectile.Setup(
                        Player.m_localPlayer,
                        dir * staffDrop.m_itemData.m_shared.m_attack.m_projectileVel,
                        -1f,
                        hitData,
                        staffDrop.m_itemData,
                        null
                    );
                }

                // Stagger the extra shards slightly
                if (count > 1)
                {
                    // The 0.05 s gap follows every shard, including the last. The player is
                    // checked again at the top of each pass, so death cuts the volley short.
                    yield return new WaitForSeconds(0.05f);
                }
            }
        }

        /// <summary>
        /// Builds the particle object once and afterwards only toggles it, so calling this every
        /// frame costs little.
        /// </summary>
        private void EnsureFrostAuraVFX(bool enable)
        {
            if (Player.m_localPlayer == null) return;

            if (enable)
            {
                if (frostAuraVFX == null)
                {
                    frostAuraVFX = new GameObject("SkadiFrostAuraVFX");
                    frostAuraVFX.transform.SetParent(Player.m_localPlayer.transform, false);
                    frostAuraVFX.transform.localPosition = new Vector3(0f, 1f, 0f);
                    var ps = frostAuraVFX.AddComponent<ParticleSystem>();
                    var main = ps.main;
                    main.duration = 5f;
                    main.loop = true;
                    main.startLifetime = 3f;
                    main.startSpeed = 0.2f;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.005f, 0.01f);
                    main.startColor = new Color(0.7f, 0.9f, 1f, 0.4f);
                    main.maxParticles = 300;
                    // World simulation leaves particles where they spawned, so the cloud trails
                    // behind a moving player. At 90 per second living 3 s, about 270 are alive at
                    // once, under the 300 cap.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;

                    var emission = ps.emission;
                    emission.rateOverTime = 90f;

                    var shape = ps.shape;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 3.0f;

                    var colorOverLifetime = ps.colorOverLifetime;
                    colorOverLifetime.enabled = true;
                    Gradient grad = new Gradient();
                    GradientColorKey[] colorKeys = new GradientColorKey[]
                    {
                        new GradientColorKey(Color.white, 0.0f),
                        new GradientColorKey(Color.white, 1.0f)
                    };
                    // Alpha fades in over the first fifth of a particle's life and out over the
                    // last fifth; the gradient colour stays white, so the tint comes from
                    // startColor.
                    GradientAlphaKey[] alphaKeys = new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0.0f, 0.0f),
                        new GradientAlphaKey(1.0f, 0.2f),
                        new GradientAlphaKey(1.0f, 0.8f),
                        new GradientAlphaKey(0.0f, 1.0f)
                    };
                    grad.SetKeys(colorKeys, alphaKeys);
                    colorOverLifetime.color = grad;

                    var renderer = frostAuraVFX.GetComponent<ParticleSystemRenderer>();
                    // The material is taken from vfx_Freezing's renderer when that prefab
                    // resolves; otherwise the particle system keeps its default material.
                    GameObject fallbackVfxPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_Freezing");
                    if (fallbackVfxPrefab != null)
                    {
                        ParticleSystemRenderer fallbackRenderer = fallbackVfxPrefab.GetComponentInChildren<ParticleSystemRenderer>();
                        if (fallbackRenderer != null)
                        {
                            renderer.material = fallbackRenderer.material;
                        }
                    }
                }

                if (!frostAuraVFX.activeSelf)
                {
                    frostAuraVFX.SetActive(true);
                }
            }
            else
            {
                // Disabling keeps the object for reuse by the next enable.
                if (frostAuraVFX != null && frostAuraVFX.activeSelf)
                {
                    frostAuraVFX.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Hits every character within AuraRadius that is not the local player, not tamed, not a
        /// player and is an enemy per BaseAI. Each one takes AuraDamagePerTick frost directly
        /// through ApplyDamage, pointed away from the player.
        /// </summary>
        private void ApplyColdAura()
        {
            if (Player.m_localPlayer == null) return;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            bool hitAny = false;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == Player.m_localPlayer) continue;
                if (c.IsTamed() || c.IsPlayer()) continue;
                if (!BaseAI.IsEnemy(Player.m_localPlayer, c)) continue;

                if (Vector3.Distance(playerPos, c.transform.position) <= SkadiConfig.AuraRadius.Value)
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_frost = SkadiConfig.AuraDamagePerTick.Value;
                    hit.m_point = c.transform.position;
                    hit.m_dir = (c.transform.position - playerPos).normalized;
                    hit.SetAttacker(Player.m_localPlayer);
                    c.ApplyDamage(hit, true, false);
                    hitAny = true;
                }
            }

            // The skill only rises when the aura hit something.
            if (hitAny)
            {
                // The skill rises once per tick, however many enemies were hit.
                SkadiMagicSkill.RaiseForAuraTick();
            }
        }

        /// <summary>
        /// Null rules or a None form do nothing. In a form, any form key reverts; as a human, a
        /// running SE_SkadiCooldown blocks the change and reports the time left.
        /// </summary>
        private void TryTransformWithRules(SkadiProgression.FormRules rules)
        {
            if (rules == null || rules.Form == SkadiProgression.FormType.None) return;

            if (isTransformed)
            {
                RunFormRoutine(RevertToHumanRoutine());
            }
            else
            {
                // Forms without a cooldown skip this check, even while a cooldown started by
                // another form is still running.
                if (rules.CooldownMinutes > 0)
                {
                    var cdSE = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_SkadiCooldown".GetStableHashCode());
                    if (cdSE != null)
                    {
                        // Elapsed time comes from the effect's private m_time. A TTL of 600 after
                        // 474.3 s leaves 125.7, shown as 2 minutes and "05" seconds.
                        float elapsed = Traverse.Create(cdSE).Field<float>("m_time").Value;
                        float remaining = cdSE.m_ttl - elapsed;
                        if (remaining < 0f) remaining = 0f;

                        int minutes = Mathf.FloorToInt(remaining / 60f);
                        int seconds = Mathf.FloorToInt(remaining % 60f);
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skadi_dragon_form_cooldown", minutes, seconds.ToString("00")));
                        return;
                    }
                }

                // activeRules is stored before the routine starts, so the later reversion knows
                // which cooldown to apply.
                activeRules = rules;
                RunFormRoutine(TransformRoutine(rules));
            }
        }

        /// <summary>
        /// Moder and SkeletonDragon have their own scales; Drake and any other form use the drake
        /// scale.
        /// </summary>
        private Vector3 GetFormScale(SkadiProgression.FormType form)
        {
            if (form == SkadiProgression.FormType.Moder)
            {
                return Vector3.one * SkadiConfig.ModerScale.Value;
            }
            else if (form == SkadiProgression.FormType.SkeletonDragon)
            {
                return Vector3.one * SkadiConfig.FaderScale.Value;
            }
            else
            {
                return Vector3.one * SkadiConfig.DrakeScale.Value;
            }
        }

        // Public helper for non-static callers that only have the prefab name available.
        public static Vector3 GetFormScaleForPrefab(string prefabName)
        {
            // Keys on the creature names ExecuteTransformation clones from (Dragon for Moder,
            // Fader for SkeletonDragon), with anything else getting the drake scale. Change this
            // mapping together with GetFormScale.
            if (prefabName == "Dragon") return Vector3.one * SkadiConfig.ModerScale.Value;
            if (prefabName == "Fader") return Vector3.one * SkadiConfig.FaderScale.Value;
            return Vector3.one * SkadiConfig.DrakeScale.Value;
        }

        /// <summary>
        /// Plays the gpower pose, waits 1.1 s, swaps in the model, then grows it from half to full
        /// scale over 0.5 s. The sequence flag blocks Update's form logic throughout and is cleared
        /// at the end, even when the swap produced no model.
        /// </summary>
        private IEnumerator TransformRoutine(SkadiProgression.FormRules rules)
        {
            isTransformingSequence = true;

            ZSyncAnimation zsa = Player.m_localPlayer.GetComponent<ZSyncAnimation>();
            if (zsa != null)
            {
                RaceInput.SuppressGuardianPowerBriefly(2f);
                zsa.SetTrigger("gpower");
            }

            yield return new WaitForSeconds(1.1f);

            SpawnPoofEffect();
            ExecuteTransformation(rules);

            if (currentTransformation != null)
            {
                float elapsed = 0f;
                float duration = 0.5f;
                Vector3 endScale = GetFormScale(rules.Form);
                Vector3 startScale = endScale * 0.5f;
                currentTransformation.transform.localScale = startScale;

                while (elapsed < duration)
                {
                    if (currentTransformation == null) break;
                    // Inside the loop the lerp never reaches 1, so the assignment after the loop
                    // snaps to the exact scale. A model destroyed meanwhile ends the loop.
                    currentTransformation.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                if (currentTransformation != null)
                {
                    currentTransformation.transform.localScale = endScale;
                }
            }

            isTransformingSequence = false;
        }

        /// <summary>
        /// Clears the shared Skadi_Form key first, shrinks the model to half its scale over 0.5 s,
        /// then poofs, waits 0.1 s and lets ExecuteReversion destroy the model and start the
        /// cooldown.
        /// </summary>
        private IEnumerator RevertToHumanRoutine()
        {
            isTransformingSequence = true;

            // Clear server-synced state immediately so late joiners see the human form
            var zNetView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (zNetView != null)
            {
                zNetView.GetZDO().Set("Skadi_Form", "");
            }

            if (currentTransformation != null)
            {
                // Disable DrakeFormBehavior so it doesn't interfere with scaling back down
                DrakeFormBehavior dfb = currentTransformation.GetComponent<DrakeFormBehavior>();
                if (dfb != null) dfb.enabled = false;

                // Scale down the model before destroying it
                float elapsed = 0f;
                float duration = 0.5f;
                Vector3 startScale = currentTransformation.transform.localScale;
                float targetFactor = 0.5f;
                // Shrinks from the current scale, so a model still growing halves from wherever it
                // has reached.
                Vector3 endScale = startScale * targetFactor;

                while (elapsed < duration)
                {
                    if (currentTransformation == null) break;
                    currentTransformation.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
            }

            SpawnPoofEffect();
            yield return new WaitForSeconds(0.1f);
            
            ExecuteReversion();

            isTransformingSequence = false;
        }

        /// <summary>
        /// Spawns two effect prefabs 1 m above the player's position, skipping either one that does
        /// not resolve.
        /// </summary>
        private void SpawnPoofEffect()
        {
            if (Player.m_localPlayer == null) return;
            Vector3 pos = Player.m_localPlayer.transform.position + Vector3.up * 1.0f;
            
            GameObject deathEffect = PrefabManager.Cache.GetPrefab<GameObject>("vfx_corpse_destruction_medium");
            if (deathEffect != null)
            {
                UnityEngine.Object.Instantiate(deathEffect, pos, Quaternion.identity);
            }

            GameObject hitSparksEffect = PrefabManager.Cache.GetPrefab<GameObject>("vfx_HitSparks");
            if (hitSparksEffect != null)
            {
                UnityEngine.Object.Instantiate(hitSparksEffect, pos, Quaternion.identity);
            }
        }

        /// <summary>
        /// Maps the form to a creature prefab name, writes that name to the player's ZDO under two
        /// keys, hides the player's own Visual under the tag "skadi-local-form" and clones the
        /// creature's Visual as a child of the player. Only a successful clone sets isTransformed
        /// and starts the timer.
        /// </summary>
        private void ExecuteTransformation(SkadiProgression.FormRules rules)
        {
            Transform visual = Player.m_localPlayer.transform.Find("Visual");
            string targetCreatureName = "";
            if (rules.Form == SkadiProgression.FormType.Drake) targetCreatureName = "Hatchling";
            else if (rules.Form == SkadiProgression.FormType.Moder) targetCreatureName = "Dragon";
            else if (rules.Form == SkadiProgression.FormType.SkeletonDragon) targetCreatureName = "Fader";

            // Sync form state to server for late joiners / rejoining players
            var zNetView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (zNetView != null)
            {
                zNetView.GetZDO().Set("Skadi_Form", targetCreatureName);
            }

            GameObject targetPrefab = PrefabManager.Cache.GetPrefab<GameObject>(targetCreatureName);

            // Also persist under the mod's own key
            var zn = Player.m_localPlayer.GetComponent<ZNetView>();
            // Both keys hold the same creature name. ExecuteReversion clears only this key,
            // RevertToHumanRoutine clears Skadi_Form, and HardResetForReset clears both.
            if (zn != null && zn.IsValid())
            {
                zn.GetZDO().Set("RacesOfValheim_SkadiForm", targetCreatureName);
            }

            if (targetPrefab != null && visual != null)
            {
                PlayerVisualHider.Hide(visual, "skadi-local-form", false);

                Transform prefabVisual = targetPrefab.transform.Find("Visual");
                if (prefabVisual != null)
                {
                    currentTransformation = UnityEngine.Object.Instantiate(prefabVisual.gameObject, Player.m_localPlayer.transform);
                    if (targetCreatureName == "Hatchling")
                    {
                        // The hatchling model sits 1 m lower relative to the player.
                        currentTransformation.transform.localPosition = new Vector3(0f, -1.0f, 0f);
                    }
                    else if (targetCreatureName == "Fader")
                    {
                        // Fader: light blue glowing color
                        foreach (var renderer in currentTransformation.GetComponentsInChildren<Renderer>())
                        {
                            // Reading renderer.material gives each renderer its own material
                            // instance, so the tint affects only this clone.
                            if (renderer.material != null)
                            {
                                renderer.material.SetColor("_Color", new Color(0.6f, 0.8f, 1.0f, 1f));
                                if (renderer.material.HasProperty("_EmissionColor"))
                                    renderer.material.SetColor("_EmissionColor", new Color(0f, 0.5f, 1.0f, 1f));
                            }
                        }
                    }
                    else
                    {
                        currentTransformation.transform.localPosition = Vector3.zero;
                    }
                    currentTransformation.transform.localRotation = Quaternion.identity;

                    // The behaviour lives on the clone, so destroying the clone, or any object
                    // carrying the behaviour, removes the form.
                    currentTransformation.AddComponent<DrakeFormBehavior>().Initialize(rules);

                    if (targetCreatureName == "Hatchling")
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skadi_are_drake"));
                    }
                    else if (targetCreatureName == "Dragon")
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skadi_are_moder"));
                    }
                    else if (targetCreatureName == "Fader")
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skadi_are_fader"));
                    }
                    isTransformed = true;

                    StartFormTimer(rules);
                }
            }
        }

        /// <summary>
        /// formExpireTime drives the real expiry in Update; the status effect only displays it. 2.5
        /// minutes gives 150 s on both. A duration of zero or less leaves no icon, because the old
        /// one was removed first.
        /// </summary>
        private void StartFormTimer(SkadiProgression.FormRules rules)
        {
            int hash = "SE_SkadiForm".GetStableHashCode();
            SEMan sem = Player.m_localPlayer.GetSEMan();
            sem.RemoveStatusEffect(hash, quiet: true);

            // A duration of 0 means the form does not expire
            if (rules.DurationMinutes <= 0f)
            {
                formExpireTime = 0f;
                return;
            }

            float duration = rules.DurationMinutes * 60f;
            formExpireTime = Time.time + duration;
            sem.AddStatusEffect(hash, resetTime: true, 0, 0f);
            StatusEffect se = sem.GetStatusEffect(hash);
            if (se != null) se.m_ttl = duration;
        }

        /// <summary>
        /// Replaces the stored handle without stopping any earlier routine.
        /// </summary>
        private void RunFormRoutine(IEnumerator routine) => formRoutine = StartCoroutine(routine);

        /// <summary>
        /// Stops the running form routine, destroys the clone and every object carrying
        /// DrakeFormBehavior, clears both ZDO keys, shows the Visual and removes the form timer,
        /// but starts no cooldown. The flags are reset even when there was nothing to clean; the
        /// return value says whether a form or sequence existed.
        /// </summary>
        public bool HardResetForReset()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;

            if (formRoutine != null)
            {
                StopCoroutine(formRoutine);
                formRoutine = null;
            }
            bool hadTransformState = isTransformed || isTransformingSequence || currentTransformation != null;
            if (hadTransformState)
            {
                if (currentTransformation != null)
                {
                    UnityEngine.Object.Destroy(currentTransformation);
                }
                currentTransformation = null;

                // Passing true includes behaviours under inactive objects in the search.
                foreach (var behavior in player.GetComponentsInChildren<DrakeFormBehavior>(true))
                {
                    UnityEngine.Object.Destroy(behavior.gameObject);
                }
                ZNetView zNetView = player.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsValid())
                {
                    zNetView.GetZDO().Set("Skadi_Form", "");
                    zNetView.GetZDO().Set("RacesOfValheim_SkadiForm", "");
                }

                PlayerVisualHider.Show(player.transform.Find("Visual"), "skadi-reset", false);
                player.GetSEMan().RemoveStatusEffect("SE_SkadiForm".GetStableHashCode(), quiet: true);
            }

            isTransformed = false;
            isTransformingSequence = false;
            formExpireTime = 0f;
            activeRules = null;

            return hadTransformState;
        }
        /// <summary>
        /// Destroys the clone and every DrakeFormBehavior object, shows the player's Visual, clears
        /// the expiry and form icon, and reports the return to human form. When activeRules has a
        /// CooldownMinutes above 0, SE_SkadiCooldown starts: 10 minutes gives a 600 s TTL, which
        /// TryTransformWithRules later reads.
        /// </summary>
        private void ExecuteReversion()
        {
            Transform visual = Player.m_localPlayer.transform.Find("Visual");
            if (currentTransformation != null)
            {
                UnityEngine.Object.Destroy(currentTransformation);
            }

            // Clear the mod's ZDO form state
            ZNetView znvReset = Player.m_localPlayer.GetComponent<ZNetView>();
            if (znvReset != null && znvReset.IsValid())
            {
                znvReset.GetZDO().Set("RacesOfValheim_SkadiForm", "");
            }

            foreach (var behavior in Player.m_localPlayer.GetComponentsInChildren<DrakeFormBehavior>(true))
            {
                UnityEngine.Object.Destroy(behavior.gameObject);
            }

            PlayerVisualHider.Show(visual, "skadi-local-revert", false);

            isTransformed = false;
            formExpireTime = 0f;
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_SkadiForm".GetStableHashCode(), quiet: true);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skadi_returned_human_form"));

            if (activeRules != null && activeRules.CooldownMinutes > 0)
            {
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_SkadiCooldown".GetStableHashCode(), resetTime: true, 0, 0f);
                var cdSE = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_SkadiCooldown".GetStableHashCode());
                if (cdSE != null)
                {
                    cdSE.m_ttl = activeRules.CooldownMinutes * 60f;
                }
            }
            // With activeRules cleared, a second reversion call starts no second cooldown.
            activeRules = null;
        }
    }
}
