/*
 * Runs the Fenrir race's curse and shape-shifting for the local player. CreateModAssets builds and
 * registers the curse, form-buff and cooldown status effects once. Update then polls every frame:
 * it tracks night and day edges, reverts when a form's status effect is gone, colours the eyes by
 * which form can be taken, and sends the three form keys through TryTransformWithRules.
 * Transforming and reverting run as coroutines that set isTransformingSequence, which blocks
 * Update, and end in ExecuteTransformation or ExecuteReversion. The flags, activeRules,
 * revertMessage and sunSicknessTimer are shared by all these paths, and HardResetForReset clears
 * them from outside.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Per-player state for the Fenrir race: the transformation curse and the
    /// Wolf/Ulv/Fenring/Fenring Cultist forms it unlocks.
    /// </summary>
    public class FenrirRace : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at whichever instance woke last.
        /// </summary>
        public static FenrirRace Instance;
        
        /// <summary>
        /// These status-effect templates are static and filled by CreateModAssets. Elsewhere the
        /// effects are looked up by the hash of their name, so each name string used in this class
        /// must match the name given here.
        /// </summary>
        public static SE_FenrirCurse curseSE;
        public static SE_Stats formBuffSE;      // Fenring form speed/jump buffs
        public static SE_Stats wolfFormBuffSE;  // Wolf/Ulv form buff (no jump bonus)
        public static SE_Stats cultistFormBuffSE;
        public static SE_FormCooldown fenrirCdSE; // cooldown after a Fenrir form
        public static SE_FormCooldown cultistCdSE; // cooldown after a Cultist form
        /// <summary>
        /// The cloned creature Visual parented under the player. It is non-null only between
        /// ExecuteTransformation and the revert or reset that destroys it.
        /// </summary>
        private GameObject currentTransformation;
        /// <summary>
        /// Set only once ExecuteTransformation has actually built a form, and cleared by
        /// ExecuteReversion and HardResetForReset.
        /// </summary>
        private bool isTransformed = false;
        /// <summary>
        /// True while a transform or revert coroutine is running. Update returns early while it is
        /// set, and ForceRevert refuses to start.
        /// </summary>
        private bool isTransformingSequence = false;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// The active form's rules, captured on transform and cleared once the form is reverted.
        /// Drives the post-form cooldown.
        /// </summary>
        private FenrirProgression.FormRules activeRules;

        // Track dynamic transitions
        private bool wasNight = false;
        /// <summary>
        /// Seconds of sun sickness left, counted down in Update. While it is above zero,
        /// night-bound forms are refused.
        /// </summary>
        private float sunSicknessTimer = 0f;
        /// <summary>
        /// A one-shot message that overrides the default revert text. ExecuteReversion shows it and
        /// then clears it.
        /// </summary>
        private string revertMessage;
        /// <summary>
        /// Handle to the running form coroutine, so that HardResetForReset can stop it.
        /// </summary>
        private Coroutine formRoutine;

        /// <summary>
        /// Registers the curse, two cooldowns and three form buffs. Buff values are read from
        /// config at this moment, so config changes made later do not reach the existing effects.
        /// </summary>
        public void CreateModAssets()
        {
            FenrirMangiatoia.Register();
            FenrirClaws.Instance.EnsureRegistered();

            curseSE = ScriptableObject.CreateInstance<SE_FenrirCurse>();
            curseSE.name = "SE_FenrirCurse";
            curseSE.m_name = "$rov_se_fenrir_curse_name";
            curseSE.m_tooltip = "$rov_se_fenrir_curse_tooltip";
            
            // Spirit damage weakness for the curse state
            curseSE.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair 
                {
                    m_type = HitData.DamageType.Spirit,
                    m_modifier = HitData.DamageModifier.Weak
                }
            };

            // All Fenrir status effects share the Fenring trophy icon.
            var fenrirCurseGo = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyFenring")?.gameObject;
            // Stays null when the trophy prefab or its icon is missing; every effect below then
            // simply has no icon.
            Sprite fenrirCurseIcon = null;
            if (fenrirCurseGo != null)
            {
                ItemDrop fenrirCurseDrop = fenrirCurseGo.GetComponent<ItemDrop>();
                if (fenrirCurseDrop != null && fenrirCurseDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    fenrirCurseIcon = fenrirCurseDrop.m_itemData.m_shared.m_icons[0];
                    curseSE.m_icon = fenrirCurseIcon;
                }
            }
            // The curse is registered with the icon it got above, if any, before the other effects
            // are built.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(curseSE, false));

            // Cooldown after a Fenrir form.
            fenrirCdSE = ScriptableObject.CreateInstance<SE_FormCooldown>();
            // SE_FormCooldown effects get their ttl only when they are applied, in
            // ExecuteReversion, not here.
            fenrirCdSE.name  = "SE_FenrirCooldown";
            fenrirCdSE.m_name = "$rov_se_fenrir_formcd_name";
            fenrirCdSE.m_icon = fenrirCurseIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(fenrirCdSE, false));

            // Cooldown after a Cultist form.
            cultistCdSE = ScriptableObject.CreateInstance<SE_FormCooldown>();
            cultistCdSE.name  = "SE_CultistCooldown";
            cultistCdSE.m_name = "$rov_se_fenrir_cultistcd_name";
            cultistCdSE.m_icon = fenrirCurseIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cultistCdSE, false));

            // The Fenring form's buffs.
            formBuffSE = ScriptableObject.CreateInstance<SE_Stats>();
            formBuffSE.name = "SE_FenrirForm";
            formBuffSE.m_name = "$rov_se_fenrir_form_name";
            formBuffSE.m_speedModifier         =  FenrirConfig.FullFormSpeedBonus.Value;
            formBuffSE.m_jumpModifier          =  new Vector3(0f, FenrirConfig.FullFormJumpBonus.Value, 0f);
            // Config reductions are negated, so a configured 0.5 becomes a fall-damage modifier of
            // -0.5.
            formBuffSE.m_fallDamageModifier    = -FenrirConfig.FullFormFallDamageReduction.Value;
            formBuffSE.m_staminaRegenMultiplier = FenrirConfig.FormStaminaRegenMultiplier.Value;
            formBuffSE.m_runStaminaDrainModifier = -FenrirConfig.FormStaminaDrainReduction.Value;
            formBuffSE.m_icon = fenrirCurseIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(formBuffSE, false));

            // The Cultist form's buffs — the same values as the Fenring form.
            cultistFormBuffSE = ScriptableObject.CreateInstance<SE_Stats>();
            cultistFormBuffSE.name = "SE_CultistForm";
            cultistFormBuffSE.m_name = "$rov_se_fenrir_cultistform_name";
            cultistFormBuffSE.m_speedModifier         =  FenrirConfig.FullFormSpeedBonus.Value;
            cultistFormBuffSE.m_jumpModifier          =  new Vector3(0f, FenrirConfig.FullFormJumpBonus.Value, 0f);
            cultistFormBuffSE.m_fallDamageModifier    = -FenrirConfig.FullFormFallDamageReduction.Value;
            cultistFormBuffSE.m_staminaRegenMultiplier = FenrirConfig.FormStaminaRegenMultiplier.Value;
            cultistFormBuffSE.m_runStaminaDrainModifier = -FenrirConfig.FormStaminaDrainReduction.Value;
            cultistFormBuffSE.m_icon = fenrirCurseIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cultistFormBuffSE, false));

            // The Wolf/Ulv form's buffs — own speed and fall damage values, no jump bonus.
            wolfFormBuffSE = ScriptableObject.CreateInstance<SE_Stats>();
            wolfFormBuffSE.name = "SE_WolfForm";
            wolfFormBuffSE.m_name = "$rov_se_fenrir_wolfform_name";
            // Unlike the Fenring and Cultist buffs, m_jumpModifier is left at its default here.
            wolfFormBuffSE.m_speedModifier            =  FenrirConfig.WolfFormSpeedBonus.Value;
            wolfFormBuffSE.m_fallDamageModifier       = -FenrirConfig.WolfFormFallDamageReduction.Value;
            wolfFormBuffSE.m_staminaRegenMultiplier   =  FenrirConfig.FormStaminaRegenMultiplier.Value;
            wolfFormBuffSE.m_runStaminaDrainModifier  = -FenrirConfig.FormStaminaDrainReduction.Value;
            wolfFormBuffSE.m_icon = fenrirCurseIcon;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(wolfFormBuffSE, false));
        }

        private void Update()
        {
            // Nothing runs without a local player and environment manager, not even the sun
            // sickness countdown.
            if (Player.m_localPlayer == null || EnvMan.instance == null) return;

            // Mid-transformation the animation owns the keyboard.
            if (isTransformingSequence) return;

            // Verify the player actually has the curse effect before transforming
            if (!Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_FenrirCurse".GetStableHashCode())) return;

            // Decrement the sun sickness cooldown if active
            if (sunSicknessTimer > 0f)
            {
                // The curse check above comes first, so sun sickness only counts down while the
                // curse is present.
                sunSicknessTimer -= Time.deltaTime;
            }

            // wasNight starts false, so the first cursed frame at night counts as a night start
            // and clears any cooldowns.
            bool isNight = EnvMan.IsNight();
            // Night starts: the form cooldowns are cleared and any form still active expires.
            if (isNight && !wasNight)
            {
                // The bool is passed as false, the same as in ExecuteReversion.
                Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_FenrirCooldown".GetStableHashCode(), false);
                Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_CultistCooldown".GetStableHashCode(), false);
                // A ttl of 0 means no time limit, so the form effects are removed; the check below then reverts.
                Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_FenrirForm".GetStableHashCode(), false);
                Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_CultistForm".GetStableHashCode(), false);
                Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_WolfForm".GetStableHashCode(), false);
            }
            // Day starts: a night-bound form (or no form) arms the sun sickness and reverts.
            else if (!isNight && wasNight)
            {
                // When no form is active, activeRules is null, so sun sickness is armed at every
                // dawn; ForceRevert then does nothing because isTransformed is false.
                if (activeRules == null || activeRules.NeedsNight)
                {
                    // For example, a configured 60 blocks night-bound forms for 60 seconds of
                    // cursed frames after dawn.
                    sunSicknessTimer = FenrirConfig.SunSicknessDuration.Value;

                    if (isTransformed)
                    {
                        // The message is set only when a form is really being dropped, and
                        // ExecuteReversion consumes it.
                        revertMessage = SunTookFormMessage();
                    }
                    ForceRevert();
                }
            }
            // Updated every cursed frame, so each edge fires exactly once.
            wasNight = isNight;

            // React to the form status effect being removed externally (e.g. its ttl running out).
            if (isTransformed)
            {
                // Any of the three form effects counts. This is the path through which a
                // night-start removal or an expired ttl turns into a revert in the same frame.
                bool stillTransformed = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_FenrirForm".GetStableHashCode())
                    || Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_CultistForm".GetStableHashCode())
                    || Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_WolfForm".GetStableHashCode());

                if (!stillTransformed)
                {
                    // isTransformingSequence is false at this point, so ForceRevert always starts
                    // the revert coroutine here.
                    ForceRevert();
                    return;
                }
            }

            // One progression state feeds the eye colour and all three key rule lookups this
            // frame.
            int progressionState = BossProgressionManager.GetCurrentProgressionState();

            // The eyes tell whether a form can be taken now, in the Cultist's hue when it can.
            FenrirVisuals.SetReady(Player.m_localPlayer,
                CanTake(FenrirProgression.GetJKeyRules(progressionState)) ? FenrirVisuals.ReadyState.Cultist
                : CanTake(FenrirProgression.GetGKeyRules(progressionState)) || CanTake(FenrirProgression.GetHKeyRules(progressionState)) ? FenrirVisuals.ReadyState.Form
                : FenrirVisuals.ReadyState.None);

            // The eye colour above is still refreshed when input is not allowed; only the keys are
            // skipped.
            if (!RaceInput.Allowed) return;

            // Three form keys, each with its own rules for the current progression state.
            if (RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.WolfFormKey.Value))
            {
                // Each branch returns, so at most one form key is handled per frame, in the order
                // G, H, J.
                TryTransformWithRules(FenrirProgression.GetGKeyRules(progressionState));
                return;
            }
            if (RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.FenrirFormKey.Value))
            {
                TryTransformWithRules(FenrirProgression.GetHKeyRules(progressionState));
                return;
            }
            if (RaceInput.IsDownIgnoringHeldKeys(FenrirConfig.CultistFormKey.Value))
            {
                TryTransformWithRules(FenrirProgression.GetJKeyRules(progressionState));
                return;
            }
        }

        /// <summary>
        /// Entry gate for the form keys:
        ///   - Sun sickness active → night-bound forms can't transform.
        ///   - Already transformed → revert to human.
        ///   - Night-bound form during the day → can't transform.
        ///   - Form cooldown active → can't transform; the remaining time is shown.
        ///   - Otherwise → run wake-up effects, then reveal the chosen form.
        /// </summary>
        private void TryTransformWithRules(FenrirProgression.FormRules rules)
        {
            // Null rules or a None form mean the key has nothing at this progression state, and
            // nothing happens.
            if (rules == null || rules.Form == FenrirProgression.FormType.None)
            {
                return;
            }

            // Sun sickness is checked before the transformed check, so during sun sickness a
            // night-bound key cannot even revert an active form.
            if (rules.NeedsNight && sunSicknessTimer > 0f)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_beast_tired"), 0, (Sprite)null, false);
                return;
            }

            // Any valid form key reverts an active form, whatever form that key would give.
            if (isTransformed)
            {
                RunFormRoutine(RevertToHumanRoutine());
                return;
            }

            if (rules.NeedsNight && !EnvMan.IsNight())
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_beast_rests_can_only_transform"), 0, (Sprite)null, false);
                return;
            }

            // Cooldowns are shared per family: the Cultist uses its own effect, and every other
            // form uses the Fenrir one.
            if (rules.CooldownMinutes > 0f)
            {
                string cdSpell = rules.Form == FenrirProgression.FormType.Cultist ? "SE_CultistCooldown" : "SE_FenrirCooldown";
                StatusEffect cdSE = Player.m_localPlayer.GetSEMan().GetStatusEffect(cdSpell.GetStableHashCode());
                if (cdSE != null)
                {
                    // Elapsed time is read from the effect's private m_time field through
                    // Harmony's Traverse.
                    float elapsed = Traverse.Create(cdSE).Field<float>("m_time").Value;
                    float rem = cdSE.m_ttl - elapsed;
                    if (rem < 0f) rem = 0f;
                    // For example, a ttl of 600 with 475 seconds elapsed leaves 125, which gives m
                    // = 2 and s = 5, shown as "05".
                    int m = Mathf.FloorToInt(rem / 60f);
                    int s = Mathf.FloorToInt(rem % 60f);
                    string cdForm = rules.Form == FenrirProgression.FormType.Cultist
                        ? "$rov_msg_fenrir_formname_cultist"
                        : "$rov_msg_fenrir_formname_fenrir";
                    // The form name is passed as a $ token, leaving it to the localisation to
                    // resolve.
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_form_cooldown", new object[] { cdForm, m, s.ToString("00") }), 0, (Sprite)null, false);
                    return;
                }
            }

            // Human → form.
            RunFormRoutine(TransformIntoWolfRoutine(rules));
        }

        /// <summary>
        /// Whether TryTransformWithRules would let these rules transform now.
        /// </summary>
        private bool CanTake(FenrirProgression.FormRules rules)
        {
            // Mirrors the gates in TryTransformWithRules but ignores isTransformed, so the eyes
            // report whether a new form could be taken.
            if (rules == null || rules.Form == FenrirProgression.FormType.None) return false;
            // A night-bound form fails either during sun sickness or during the day.
            if (rules.NeedsNight && (sunSicknessTimer > 0f || !EnvMan.IsNight())) return false;
            string cdSpell = rules.Form == FenrirProgression.FormType.Cultist ? "SE_CultistCooldown" : "SE_FenrirCooldown";
            // Rules with no cooldown pass even while a cooldown effect is present.
            return rules.CooldownMinutes <= 0f || !Player.m_localPlayer.GetSEMan().HaveStatusEffect(cdSpell.GetStableHashCode());
        }

        /// <summary>
        /// The dawn revert message. If a key holds a day form at the current progression state,
        /// the message names that form and its key.
        /// </summary>
        private static string SunTookFormMessage()
        {
            // The key lookups are checked in G, H, J order, and the first day form found names the
            // message.
            int state = BossProgressionManager.GetCurrentProgressionState();
            string[] parts = DayFormFor(FenrirProgression.GetGKeyRules(state), FenrirConfig.WolfFormKey.Value)
                          ?? DayFormFor(FenrirProgression.GetHKeyRules(state), FenrirConfig.FenrirFormKey.Value)
                          ?? DayFormFor(FenrirProgression.GetJKeyRules(state), FenrirConfig.CultistFormKey.Value);
            if (parts == null)
            {
                return ModText.Get("rov_msg_fenrir_sun_takes_form");
            }
            // parts[0] is the form's name token, and parts[1] is the key's text from
            // KeyboardShortcut.ToString.
            return ModText.Get("rov_msg_fenrir_sun_takes_form_day_key", new object[] { parts[0], parts[1] });
        }

        /// <summary>The name+key pair for a day form, or null for no form or a night form.</summary>
        private static string[] DayFormFor(FenrirProgression.FormRules rules, BepInEx.Configuration.KeyboardShortcut key)
        {
            // Night-bound forms are skipped, since the message only points at a form that can
            // still be taken in daylight.
            if (rules == null || rules.Form == FenrirProgression.FormType.None || rules.NeedsNight)
            {
                return null;
            }
            // The key's text goes into the message as shown by KeyboardShortcut.ToString.
            return new string[] { FormNameToken(rules.Form), key.ToString() };
        }

        /// <summary>
        /// Any form other than Wolf, Ulv and Cultist, Fenring included, falls back to the Fenrir
        /// token.
        /// </summary>
        private static string FormNameToken(FenrirProgression.FormType form)
        {
            switch (form)
            {
                case FenrirProgression.FormType.Wolf:     return "$rov_msg_fenrir_formname_wolf";
                case FenrirProgression.FormType.Ulv:      return "$rov_msg_fenrir_formname_ulv";
                case FenrirProgression.FormType.Cultist:  return "$rov_msg_fenrir_formname_cultist";
                default:                                  return "$rov_msg_fenrir_formname_fenrir";
            }
        }

        private void RunFormRoutine(IEnumerator routine)
        {
            // Only the latest coroutine is kept. Starting a new one does not stop the previous
            // one.
            this.formRoutine = base.StartCoroutine(routine);
        }

        /// <summary>
        /// Drops any form and resets all transformation state. Returns whether a form
        /// (or a transformation in progress) was cleared.
        /// </summary>
        public bool HardResetForReset()
        {
            // Without a local player nothing is reset, not even the flags, and false is returned.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            // Sweep any running form coroutine (e.g. if the player reset mid-transform).
            if (this.formRoutine != null)
            {
                // The coroutine is stopped first, so it cannot finish later and undo the reset
                // below.
                base.StopCoroutine(this.formRoutine);
                this.formRoutine = null;
            }

            // A half-finished transform counts as a form too, even before the clone exists.
            bool wasFull = this.isTransformed || this.isTransformingSequence
                || this.currentTransformation != null;

            if (wasFull)
            {
                // The clone is destroyed directly, and the sweep below catches any other form
                // objects still under the player.
                if (this.currentTransformation != null) Destroy(this.currentTransformation);
                this.currentTransformation = null;
                
                // Robust form deletion across hierarchy
                DestroyAllForms();

                // Clear synced form marker
                ZNetView zView = player.GetComponent<ZNetView>();
                if (zView != null && zView.IsValid())
                {
                    // An empty string marks "no form" on the player's ZDO, the same as in
                    // ExecuteReversion.
                    zView.GetZDO().Set("RacesOfValheim_FenrirForm", "");
                }

                // Show the human visual again
                PlayerVisualHider.Show(player.transform.Find("Visual"), "fenrir-reset");

                player.GetSEMan().RemoveStatusEffect("SE_FenrirForm".GetStableHashCode());
                player.GetSEMan().RemoveStatusEffect("SE_CultistForm".GetStableHashCode());
                player.GetSEMan().RemoveStatusEffect("SE_WolfForm".GetStableHashCode());
            }

            // Cleared whether or not a form was present.
            FenrirForms.LocalAttacking = false;

            // Unlike ExecuteReversion, no revert message is shown and no cooldown is armed;
            // wasNight is left as it is.
            this.isTransformed         = false;
            this.isTransformingSequence = false;
            this.activeRules = null;
            this.revertMessage = null;
            this.sunSicknessTimer = 0f;

            // Also reports true when only a transformation sequence was in progress.
            return wasFull;
        }

        /// <summary>
        /// Reverts to human if a form is active and no transformation is running.
        /// </summary>
        public void ForceRevert()
        {
            // Does nothing while a sequence runs, so a second revert cannot overlap a running
            // transform or revert.
            if (isTransformed && !isTransformingSequence)
            {
                RunFormRoutine(RevertToHumanRoutine());
            }
        }

        /// <summary>
        /// The timing runs as a 1.1 s wake-up, then poof and howl, then 0.1 s, then the model swap,
        /// then a 0.5 s grow.
        /// </summary>
        IEnumerator TransformIntoWolfRoutine(FenrirProgression.FormRules rules)
        {
            isTransformingSequence = true;
            // activeRules is stored before the swap, so ExecuteReversion can later arm the
            // matching cooldown.
            activeRules = rules;
            
            // Without a ZSyncAnimation the wake-up trigger is skipped, but the waits still run.
            ZSyncAnimation anim = Player.m_localPlayer.GetComponent<ZSyncAnimation>();
            if (anim != null)
            {
                // Trigger gpower (Guardian Power) for wake-up effects
                RaceInput.SuppressGuardianPowerBriefly(2f);
                // The guardian-power suppression is set just before the trigger, and for 2 s,
                // which is longer than the 1.2 s of waits before the swap.
                anim.SetTrigger("gpower");
            }

            // Wait for wake-up animation to play + sound (takes about 1.1s from trigger to finishing)
            yield return new WaitForSeconds(1.1f);

            // Spawn poof particles as the form appears
            SpawnPoofEffect();

            // Howl cue for the reveal
            FenrirCreatureSound.PlayHowl(CreaturePrefabFor(rules.Form), Player.m_localPlayer.transform.position);

            // Short delay before hiding original model so particles show first
            yield return new WaitForSeconds(0.1f);

            // Swap model
            ExecuteTransformation(rules);

            // The Fenring/Cultist forms grow into place from half size; Wolf/Ulv keep their prefab scale.
            if (this.currentTransformation != null
                && this.currentTransformation.GetComponent<WolfFormBehavior>() == null
                && this.currentTransformation.GetComponent<UlvFormBehavior>() == null)
            {
                float elapsed = 0f;
                float duration = 0.5f;
                // For example, at 0.25 s in, the scale is the Lerp of 0.5 to 1 at t = 0.5, which
                // is 0.75.
                float startFactor = 0.5f;
                Vector3 startScale = Vector3.one * startFactor;
                Vector3 endScale = Vector3.one;
                this.currentTransformation.transform.localScale = startScale;
                while (elapsed < duration)
                {
                    if (this.currentTransformation == null)
                    {
                        break;
                    }
                    // Elapsed advances after the assignment, so the last frame inside the loop is
                    // just under full size.
                    this.currentTransformation.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                // The final assignment snaps the clone to exactly 1, since the loop stops short of
                // it.
                if (this.currentTransformation != null)
                {
                    this.currentTransformation.transform.localScale = endScale;
                }
            }

            // The flag is cleared even when ExecuteTransformation built no form, which lets Update
            // resume.
            isTransformingSequence = false;
        }

        IEnumerator RevertToHumanRoutine()
        {
            // Set for the whole shrink, and Update stays paused until ExecuteReversion has run.
            isTransformingSequence = true;

            // Shrink wolf smoothly
            if (currentTransformation != null)
            {
                // Disable logic to prevent it attacking anyone during the revert
                FenrirFormBehavior formComponent = currentTransformation.GetComponent<FenrirFormBehavior>();
                // Every behaviour type is checked, because the clone carries exactly the one added
                // in ExecuteTransformation.
                if (formComponent != null) formComponent.enabled = false;
                
                CultistFormBehavior cultComponent = currentTransformation.GetComponent<CultistFormBehavior>();
                if (cultComponent != null) cultComponent.enabled = false;

                WolfFormBehavior wolfComponent = currentTransformation.GetComponent<WolfFormBehavior>();
                if (wolfComponent != null) wolfComponent.enabled = false;

                UlvFormBehavior ulvComponent = currentTransformation.GetComponent<UlvFormBehavior>();
                if (ulvComponent != null) ulvComponent.enabled = false;

                // Only the Fenring and Cultist forms shrink, the same ones that grew on transform.
                if (wolfComponent == null && ulvComponent == null)
                {
                    float elapsed = 0f;
                    float duration = 0.5f;
                    Vector3 startScale = currentTransformation.transform.localScale;
                    float endFactor = 0.5f;
                    // The form shrinks to half its current scale. A full-size form goes from 1 to
                    // 0.5 over 0.5 s.
                    Vector3 endScale = startScale * endFactor;

                    while (elapsed < duration)
                    {
                        if (currentTransformation == null)
                        {
                            break;
                        }
                        // The final endScale value is not set after the loop, but the clone is
                        // destroyed right after anyway.
                        currentTransformation.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                        elapsed += Time.deltaTime;
                        yield return null;
                    }
                }
            }

            // Spawn particles while human model is still hidden
            SpawnPoofEffect();
            // The short wait lets the particles appear before the human model returns.
            yield return new WaitForSeconds(0.1f);

            // Revert model
            ExecuteReversion();
            
            // Cleared only after the reversion, so Update cannot start another sequence in
            // between.
            isTransformingSequence = false;
        }

        /// <summary>
        /// Both effects are optional: a missing prefab is skipped without error.
        /// </summary>
        private void SpawnPoofEffect()
        {
            if (Player.m_localPlayer == null) return;
            // The effects are placed one unit above the player's root position.
            Vector3 pos = Player.m_localPlayer.transform.position + Vector3.up;

            // Dust cloud burst
            GameObject dustPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_corpse_destruction_medium");
            if (dustPrefab != null)
            {
                Object.Instantiate(dustPrefab, pos, Quaternion.identity);
            }

            // Flash sparks
            GameObject sparksPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_HitSparks");
            if (sparksPrefab != null)
            {
                Object.Instantiate(sparksPrefab, pos, Quaternion.identity);
            }
        }

        /// <summary>
        /// Maps forms to creature prefab names. None gives an empty name, though
        /// TryTransformWithRules already filters None out.
        /// </summary>
        private static string CreaturePrefabFor(FenrirProgression.FormType form)
        {
            switch (form)
            {
                case FenrirProgression.FormType.Wolf:    return "Wolf";
                case FenrirProgression.FormType.Ulv:     return "Ulv";
                case FenrirProgression.FormType.Fenring: return "Fenring";
                case FenrirProgression.FormType.Cultist: return "Fenring_Cultist";
                // An unknown form gives an empty name, so the prefab lookup in
                // ExecuteTransformation is done with an empty name.
                default:                                 return "";
            }
        }

        /// <summary>
        /// Builds the form only when the creature prefab and both Visual transforms exist.
        /// Otherwise it leaves isTransformed false and the human model shown.
        /// </summary>
        private void ExecuteTransformation(FenrirProgression.FormRules rules)
        {
            Transform humanVisualTransform = Player.m_localPlayer.transform.Find("Visual");
            string creaturePrefabName = CreaturePrefabFor(rules.Form);
            GameObject formPrefab = PrefabManager.Cache.GetPrefab<GameObject>(creaturePrefabName);

            // The ZDO is written and the human is hidden only after the lookups succeed, so a
            // failed lookup leaves no half state.
            if (formPrefab != null && humanVisualTransform != null)
            {
                // A prefab without a "Visual" gives no form: nothing is published or hidden.
                Transform creatureVisualRoot = formPrefab.transform.Find("Visual");
                if (creatureVisualRoot == null) { return; }

                ZNetView zNetView = Player.m_localPlayer.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsValid())
                {
                    // The player's ZDO gets the creature prefab name, the same string that
                    // CreaturePrefabFor returned.
                    zNetView.GetZDO().Set("RacesOfValheim_FenrirForm", creaturePrefabName);
                }

                // Hide human visual locally immediately
                PlayerVisualHider.Hide(humanVisualTransform, "fenrir-local-form");

                // Instantiate cloned wolf visual on player root
                currentTransformation = Object.Instantiate(creatureVisualRoot.gameObject, Player.m_localPlayer.transform);
                // The clone sits at the player's root with zero offset and rotation, so it follows
                // the player's transform.
                currentTransformation.transform.localPosition = Vector3.zero;
                currentTransformation.transform.localRotation = Quaternion.identity;

                Component wolfAnimEvent = currentTransformation.GetComponent("AnimEvent");
                // The component is looked up by type name, and removing it from the clone means
                // the creature's own AnimEvent component no longer runs on it.
                if (wolfAnimEvent != null) Object.Destroy(wolfAnimEvent);

                // Receives the clone and the prefab name.
                FormFootsteps.Detach(currentTransformation, creaturePrefabName);

                // The form's attack sounds are driven by animation events; the listener goes on the
                // Animator's GameObject. A rig without an Animator plays no animation sounds.
                Animator formAnimator = currentTransformation.GetComponentInChildren<Animator>(true);

                if (formAnimator != null)
                {
                    // The listener is added to whichever GameObject holds the first Animator
                    // found, inactive children included.
                    formAnimator.gameObject.AddComponent<FormAnimEventSound>();
                    Jotunn.Logger.LogInfo($"[FenrirForm] animation-event listener on '{formAnimator.gameObject.name}'.");
                }
                else
                {
                    Jotunn.Logger.LogWarning("[FenrirForm] no Animator under the form; animation sounds will not play.");
                }

                // The form's duration from its rules; 0 when none is set.
                float ttl = rules.DurationMinutes > 0f ? rules.DurationMinutes * 60f : 0f;

                // Ulv and Wolf share SE_WolfForm and differ only in the behaviour they get and
                // their message.
                if (creaturePrefabName == "Ulv")
                {
                    currentTransformation.AddComponent<UlvFormBehavior>();

                    // The ttl is written after the effect is added, onto the instance that SEMan
                    // returns.
                    Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_WolfForm".GetStableHashCode(), true);
                    StatusEffect seStat = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_WolfForm".GetStableHashCode());
                    if (seStat != null)
                    {
                        // A 3-minute DurationMinutes gives 180 seconds here.
                        seStat.m_ttl = ttl;
                    }

                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_are_ulv"));
                }
                else if (creaturePrefabName == "Wolf")
                {
                    currentTransformation.AddComponent<WolfFormBehavior>();

                    Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_WolfForm".GetStableHashCode(), true);
                    StatusEffect seStat = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_WolfForm".GetStableHashCode());
                    if (seStat != null)
                    {
                        seStat.m_ttl = ttl;
                    }

                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_are_wolf"));
                }
                else if (creaturePrefabName == "Fenring_Cultist")
                {
                    currentTransformation.AddComponent<CultistFormBehavior>();

                    Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_CultistForm".GetStableHashCode(), true);
                    StatusEffect seStat = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_CultistForm".GetStableHashCode());
                    if (seStat != null)
                    {
                        seStat.m_ttl = ttl;
                    }

                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_are_cultist"));
                }
                else
                {
                    // Fenring, and any prefab name not matched above, gets the Fenrir behaviour
                    // and SE_FenrirForm.
                    currentTransformation.AddComponent<FenrirFormBehavior>();

                    Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_FenrirForm".GetStableHashCode(), true);
                    StatusEffect seStat = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_FenrirForm".GetStableHashCode());
                    if (seStat != null)
                    {
                        seStat.m_ttl = ttl;
                    }

                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_fenrir_are_fenring"));
                }

                // Set only on this success path, which is what arms the Update check for a missing
                // form effect.
                isTransformed = true;
            }
        }

        /// <summary>
        /// Wide-net destruction loop to prevent duplicate/stacking forms.
        /// </summary>
        private void DestroyAllForms()
        {
            // Without a local player there is no hierarchy to sweep.
            if (Player.m_localPlayer == null)
                return;

            // Passing true includes inactive children, so hidden or disabled form clones are found
            // too.
            FenrirFormBehavior[] fenrirForms = Player.m_localPlayer.GetComponentsInChildren<FenrirFormBehavior>(true);
            foreach (FenrirFormBehavior f in fenrirForms)
            {
                Destroy(f.gameObject);
            }

            CultistFormBehavior[] cultFormBehaviors = Player.m_localPlayer.GetComponentsInChildren<CultistFormBehavior>(true);
            foreach (CultistFormBehavior c in cultFormBehaviors)
            {
                Destroy(c.gameObject);
            }

            WolfFormBehavior[] wolfFormBehaviors = Player.m_localPlayer.GetComponentsInChildren<WolfFormBehavior>(true);
            foreach (WolfFormBehavior w in wolfFormBehaviors)
            {
                Destroy(w.gameObject);
            }

            UlvFormBehavior[] ulvFormBehaviors = Player.m_localPlayer.GetComponentsInChildren<UlvFormBehavior>(true);
            foreach (UlvFormBehavior u in ulvFormBehaviors)
            {
                Destroy(u.gameObject);
            }
        }

        /// <summary>
        /// Undoes everything ExecuteTransformation did, then shows the revert message and arms the
        /// cooldown.
        /// </summary>
        private void ExecuteReversion()
        {
            Transform humanVisualTransform = Player.m_localPlayer.transform.Find("Visual");

            // Destroy creature visual
            if (currentTransformation != null)
            {
                // Unity destroys the object at the end of the frame, and the field is not nulled
                // here.
                Object.Destroy(currentTransformation);
            }

            // Fail-safe sweep: destroy any stray lingering forms in hierarchy
            DestroyAllForms();

            ZNetView zNetView = Player.m_localPlayer.GetComponent<ZNetView>();
            if (zNetView != null && zNetView.IsValid())
            {
                // Clears the form name written by ExecuteTransformation.
                zNetView.GetZDO().Set("RacesOfValheim_FenrirForm", "");
            }

            // Show visual
            PlayerVisualHider.Show(humanVisualTransform, "fenrir-local-revert");

            // Ensure all form status effects are gone.
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_FenrirForm".GetStableHashCode(), false);
            // Removing the effects here keeps the Update check from triggering a second revert on
            // the next frame.
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_CultistForm".GetStableHashCode(), false);
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_WolfForm".GetStableHashCode(), false);

            // Cleared on every revert.
            FenrirForms.LocalAttacking = false;

            // Cleared before the message and the cooldown, the same order as in HardResetForReset.
            isTransformed = false;
            // A dawn revert shows the text that Update stored, and any other revert shows the
            // default text.
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                revertMessage ?? ModText.Get("rov_msg_fenrir_returned_human_form"));
            // Cleared so a later manual revert shows the default text.
            revertMessage = null;

            // Arm the form's own cooldown (Cultist -> SE_CultistCooldown, others -> SE_FenrirCooldown)
            // before activeRules is cleared.
            if (activeRules != null && activeRules.CooldownMinutes > 0f)
            {
                // Same family split as TryTransformWithRules: Cultist, or everything else.
                string cdSpell = activeRules.Form == FenrirProgression.FormType.Cultist ? "SE_CultistCooldown" : "SE_FenrirCooldown";
                Player.m_localPlayer.GetSEMan().AddStatusEffect(cdSpell.GetStableHashCode(), true);
                StatusEffect cdSE = Player.m_localPlayer.GetSEMan().GetStatusEffect(cdSpell.GetStableHashCode());
                // Minutes become seconds: a CooldownMinutes of 5 gives a ttl of 300.
                if (cdSE != null) cdSE.m_ttl = activeRules.CooldownMinutes * 60f;
            }
            // Cleared last, so the cooldown above could still read the form and its minutes.
            activeRules = null;
        }
    }
}
