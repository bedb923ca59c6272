/*
 * Runs a dragon form on the local player. Each frame, Update reads input and either steps a small
 * grounded, flying and landing state machine or starts one attack coroutine. Flight state is
 * written to the player's private m_flying field and to the player ZDO. Attack triggers go to the
 * animator and are mirrored into the ZDO so other players can replay them. Melee hits wait for the
 * animator's hit event (counted in AttackEvents) or a timeout, then damage everything in a sphere.
 * Volleys spend stamina up front and spawn frost projectiles whose damage and speed are copied
 * from the StaffIceShards item.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Configs;
using UnityEngine;
using System.Collections.Generic;

namespace RacesOfValheim
{
    /// <summary>
    /// Attached to the form's object and registered with DirectedFlight for its lifetime. The
    /// flight numbers below are read from config on every access, so config changes take effect
    /// without rebuilding the component.
    /// </summary>
    public class DrakeFormBehavior : MonoBehaviour, IDirectedFlyer
    {
        /// <summary>
        /// Last started instance. OnDestroy clears it only if it still points to itself, so a newer
        /// instance is never unset by an older one.
        /// </summary>
        public static DrakeFormBehavior Active { get; private set; }

        private Animator anim;
        private bool isFlying;
        private bool isLanding;
        private float lastAttackTime = 0f;

        // Flight state key set on the player ZDO.
        public const string FlyingKey = "RacesOfValheim_SkadiFlying";

        // Attack trigger replicated through the player ZDO; the value carries a running
        // counter so repeating the same trigger still changes the value.
        public const string AttackTriggerKey = "RacesOfValheim_SkadiAttackTrigger";

        private SkadiProgression.FormRules formRules;

        public bool IsFlying => isFlying;

        /// <summary>
        /// Static, so all instances share it. It is pushed forward only by ground breath volleys
        /// (Moder button 2 and SkeletonDragon breath). IsBreathing stays true until that moment
        /// passes.
        /// </summary>
        private static float breathingUntil = -1f;
        public static bool IsBreathing => Time.time < breathingUntil;

        public float LastPoweredTime { get; set; }

        public void Initialize(SkadiProgression.FormRules rules) { formRules = rules; }

        /// <summary>
        /// Only Moder uses ModerFlight. Drake, SkeletonDragon and a missing rules object all fall
        /// back to DrakeFlight.
        /// </summary>
        private SkadiConfig.FormFlight Flight =>
            formRules != null && formRules.Form == SkadiProgression.FormType.Moder
                ? SkadiConfig.ModerFlight : SkadiConfig.DrakeFlight;

        public float TurnSpeed => Flight.TurnSpeed.Value;
        public float GlideSpeed => Flight.GlideSpeed.Value;
        public float BoostSpeed => Flight.BoostSpeed.Value;
        public float SprintSpeed => Flight.SprintSpeed.Value;
        public float ReverseSpeed => Flight.ReverseSpeed.Value;
        public float LiftoffSpeed => Flight.LiftoffSpeed.Value;
        public float HoverSeconds => Flight.HoverSeconds.Value;
        /// <summary>
        /// Encumbrance multiplies the configured drain. With an extra cost of 0.5, a base of 10 per
        /// second becomes 15 per second while encumbered.
        /// </summary>
        public float PoweredStaminaPerSecond => Flight.PoweredStaminaPerSecond.Value * EncumberedCostFactor();
        public float SprintStaminaPerSecond => Flight.SprintStaminaPerSecond.Value * EncumberedCostFactor();
        /// <summary>
        /// False only when the player is encumbered and the form's encumbered mode is Blocked. In
        /// every other case powered flight is allowed.
        /// </summary>
        public bool CanPower => !IsEncumbered() || !TooHeavyToFly;
        private bool TooHeavyToFly => Flight.Encumbered.Value == AswidConfig.EncumberedMode.Blocked;

        private static bool IsEncumbered() => Player.m_localPlayer != null && Player.m_localPlayer.IsEncumbered();
        private float EncumberedCostFactor() => IsEncumbered() ? 1f + Flight.EncumberedExtraCost.Value : 1f;

        /// <summary>
        /// Callers must ensure Player.m_localPlayer exists, since it is dereferenced without a
        /// check. The reflected m_flying field drives the local player, and the ZDO key lets other
        /// clients see the same state. The key is written only when the net view is valid.
        /// </summary>
        private void SetFlying(bool value)
        {
            Traverse.Create(Player.m_localPlayer).Field("m_flying").SetValue(value);

            var nview = Player.m_localPlayer.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
                nview.GetZDO().Set(FlyingKey, value);
        }

        /// <summary>
        /// Static pass-throughs to config, re-read on every use rather than cached.
        /// </summary>
        private static float ATTACK_COOLDOWN => SkadiConfig.FormAttackCooldown.Value;
        private static float STAMINA_PER_PROJECTILE => SkadiConfig.StaminaPerProjectile.Value;
        private static float MAX_VOLLEY_STAMINA => SkadiConfig.MaxVolleyStamina.Value;
        private static float MELEE_RADIUS => SkadiConfig.MeleeRadius.Value;
        private static float MODER_MELEE_DAMAGE => SkadiConfig.ModerMeleeDamage.Value;
        private static float FADER_MELEE_DAMAGE => SkadiConfig.FaderMeleeDamage.Value;
        private static float FADER_SPIN_DAMAGE => SkadiConfig.FaderSpinDamage.Value;
        private static float FADER_SPIN_RADIUS => SkadiConfig.FaderSpinRadius.Value;

        // The form may only attack while the key rules for the current progression
        // state still grant this same form.
        private bool CanAttackNow()
        {
            // Returns false when Initialize was never called. A form outside the three handled
            // cases leaves keyRules null, which also gives false. The check runs every frame, so a
            // progression change can revoke attacks mid-session.
            if (formRules == null) return false;
            int state = BossProgressionManager.GetCurrentProgressionState();
            SkadiProgression.FormRules keyRules = null;
            switch (formRules.Form)
            {
                case SkadiProgression.FormType.Drake:
                    keyRules = SkadiProgression.GetGKeyRules(state);
                    break;
                case SkadiProgression.FormType.Moder:
                    keyRules = SkadiProgression.GetHKeyRules(state);
                    break;
                case SkadiProgression.FormType.SkeletonDragon:
                    keyRules = SkadiProgression.GetJKeyRules(state);
                    break;
            }
            return keyRules != null && keyRules.Form == formRules.Form && keyRules.CanAttackInForm;
        }

        /// <summary>
        /// Static counter shared by every instance. Only its change matters, never its absolute
        /// value.
        /// </summary>
        public static int AttackEvents { get; private set; }   // animator attack events observed here
        public static void NotifyAttackTrigger() => AttackEvents++;
        // Returns on the hit animation event, or after a timeout.
        private const float HitEventTimeout = 3.0f;
        /// <summary>
        /// Finishes as soon as AttackEvents differs from the baseline taken before the trigger, or
        /// after HitEventTimeout seconds. Melee damage therefore lands at the hit event, or at the
        /// latest about 3 s after the attack starts.
        /// </summary>
        private System.Collections.IEnumerator WaitForHit(int baseline, float started)
        { while (AttackEvents == baseline && Time.time - started < HitEventTimeout) yield return null; }

        private void Start()
        {
            // Sets Active and registers with DirectedFlight before anything else, so both point at
            // this instance from its first frame.
            Active = this;
            DirectedFlight.Register(this);
            anim = GetComponentInChildren<Animator>();
            if (Player.m_localPlayer != null)
            {
                // Clears any flight flag left on the player and the ZDO, so every form starts
                // grounded.
                SetFlying(false);
            }
        }

        private void SetAttackTrigger(string trigger)
        {
            // The Drake path does not come through here. It calls anim.SetTrigger("attack")
            // directly, with no parameter check and no ZDO write.
            if (anim == null) return;
            // The parameter must exist on this animator's controller in this form.
            foreach (var p in anim.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Trigger && p.name == trigger)
                {
                    anim.SetTrigger(trigger);
                    var nview = Player.m_localPlayer?.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        // Both the trigger and the counter go into the value, for example
                        // "attack_bite#4" then "attack_bite#5", so a repeated attack still changes
                        // the ZDO value. The counter is static and shared across instances.
                        attackTriggerSeq++;
                        nview.GetZDO().Set(AttackTriggerKey,
                            trigger + "#" + attackTriggerSeq.ToString());
                    }
                    return;
                }
            }
            // When the animator has no such trigger, nothing is played or replicated. Only the
            // warning is logged.
            Jotunn.Logger.LogWarning($"[SkadiFormDebug] {formRules?.Form}: no trigger named '{trigger}' on this animator.");
        }
        private static int attackTriggerSeq = 0;

        private void Update()
        {
            // Dead or absent players get no flight, animation or attack handling this frame.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;

            // Flight toggle: take off, start landing, or resume flight while landing.
            if (RaceInput.Allowed
                && (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.FlightToggleKey.Value) || RaceInput.PadAttackDown(1))
                && formRules != null && formRules.Form != SkadiProgression.FormType.SkeletonDragon)
            {
                // Only takeoff from the ground checks weight. Resuming flight from the landing
                // state skips this test.
                if (!isFlying && !isLanding && IsEncumbered() && TooHeavyToFly)
                {
                    Player.m_localPlayer.Message(
                        MessageHud.MessageType.Center,
                        ModText.Get("rov_msg_skadi_too_heavy_to_fly"));
                }
                else if (!isFlying && !isLanding)
                {
                    // Each transition resets LastPoweredTime when flight (re)starts and mirrors
                    // the new state with SetFlying. Grounded goes to flying, flying goes to
                    // landing, and landing goes back to flying.
                    isFlying = true;
                    LastPoweredTime = Time.time;
                    SetFlying(true);
                }
                else if (isFlying && !isLanding)
                {
                    isLanding = true;
                    isFlying = false;
                    SetFlying(false);
                }
                else if (isLanding)
                {
                    isLanding = false;
                    isFlying = true;
                    LastPoweredTime = Time.time;
                    SetFlying(true);
                }
            }

            // While landing, keep the fall height at the current altitude so touchdown deals no fall damage.
            if (isLanding)
            {
                // If the field cannot be found, the write is skipped. The landing still ends
                // normally once the player touches ground.
                var maxAirAltitude = Traverse.Create(Player.m_localPlayer).Field("m_maxAirAltitude");
                if (maxAirAltitude.FieldExists())
                    maxAirAltitude.SetValue(Player.m_localPlayer.transform.position.y);
                // Touching ground is the only way out of landing apart from pressing the toggle
                // again.
                if (Player.m_localPlayer.IsOnGround())
                    isLanding = false;
            }

            if (anim != null)
            {
                // Reports not grounded while flying or landing, even on contact. Speed counts
                // horizontal motion only: a velocity of (3, 5, 4) gives forward_speed 5.
                bool onGround = !isFlying && !isLanding && Player.m_localPlayer.IsOnGround();
                anim.SetBool("onGround", onGround);
                anim.SetBool("flying", isFlying || isLanding);
                Vector3 planarVelocity = Player.m_localPlayer.GetVelocity();
                planarVelocity.y = 0f;
                anim.SetFloat("forward_speed", planarVelocity.magnitude);
            }

            if (CanAttackNow() && RaceInput.Allowed)
            {
                // One cooldown covers all buttons. The else-if chain starts at most one attack per
                // frame, and primary wins over breath and spin.
                bool cooledDown = Time.time - lastAttackTime >= ATTACK_COOLDOWN;
                if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.PrimaryAttackKey.Value) || RaceInput.PadAttackDown(0))
                {
                    if (HasAttackForButton(0) && cooledDown)
                        StartCoroutine(PerformAttackCoroutine(0));
                }
                else if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.BreathAttackKey.Value) || RaceInput.PadAttackDown(2))
                {
                    if (HasAttackForButton(2) && cooledDown)
                        StartCoroutine(PerformAttackCoroutine(2));
                }
                else if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.SpinAttackKey.Value) || RaceInput.PadAttackDown(1))
                {
                    if (formRules.Form == SkadiProgression.FormType.SkeletonDragon && HasAttackForButton(1) && cooledDown)
                        StartCoroutine(PerformAttackCoroutine(1));
                }
            }
        }

        private bool HasAttackForButton(int button)
        {
            if (formRules == null) return false;
            // Drake has only the primary attack. Moder in the air accepts only button 2, which
            // becomes the iceball volley. Every other case is allowed here, and button 1 is
            // further limited to SkeletonDragon in Update.
            if (formRules.Form == SkadiProgression.FormType.Drake && button != 0) return false;
            if ((isFlying || isLanding) && formRules.Form == SkadiProgression.FormType.Moder && button != 2) return false;
            return true;
        }

        private bool TrySpendVolleyStamina(int projCount)
        {
            // The cost grows per projectile but is capped. At 2 per projectile, 20 projectiles
            // cost 40; with a cap of 30, only 30 is charged.
            float cost = UnityEngine.Mathf.Min(
                STAMINA_PER_PROJECTILE * projCount,
                MAX_VOLLEY_STAMINA);
            // Checks first, so an unaffordable volley spends nothing and shows the message
            // instead.
            if (!Player.m_localPlayer.HaveStamina(cost)) {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_skadi_not_enough_stamina"));
                return false;
            }
            Player.m_localPlayer.UseStamina(cost);
            return true;
        }

        private System.Collections.IEnumerator PerformAttackCoroutine(int button)
        {
            // The cooldown and its icon start before the stamina check and prefab lookups. A
            // volley that fails later still uses up the cooldown.
            lastAttackTime = Time.time;
            SkadiRace.ApplyCooldownIcon("SE_SkadiAttackCooldown", ATTACK_COOLDOWN);

            if (formRules.Form == SkadiProgression.FormType.Drake)
            {
                // Hatchling: a burst of three frost shards along the look direction.
                if (button == 2) yield break;
                // Stamina is spent before the prefabs are looked up. If either prefab is missing,
                // the coroutine ends quietly after paying.
                if (!TrySpendVolleyStamina(3)) yield break;
                if (anim != null) anim.SetTrigger("attack");
                // The wind-up before the first shard is 0.3 s, and the shards follow 0.2 s apart,
                // so the burst lasts about 0.7 s.
                yield return new WaitForSeconds(0.3f);

                var projPrefab = PrefabManager.Cache.GetPrefab<GameObject>("hatchling_cold_projectile");
                if (projPrefab == null) yield break;
                var staffDrop = PrefabManager.Cache.GetPrefab<GameObject>("StaffIceShards")?.GetComponent<ItemDrop>();
                if (staffDrop == null) yield break;
                float velocity = staffDrop.m_itemData.m_shared.m_attack.m_projectileVel;

                for (int shot = 0; shot < 3; shot++)
                {
                    // Eye point and look direction are re-read on every shot, so the later shards
                    // follow the player's aim. Each shard gets up to 0.1 of random sideways and
                    // vertical jitter before normalising.
                    Vector3 spawnPos = Player.m_localPlayer.GetEyePoint() + Player.m_localPlayer.GetLookDir() * 1.5f;
                    Vector3 dir = Player.m_localPlayer.GetLookDir();
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    dir += side * UnityEngine.Random.Range(-0.1f, 0.1f) + Vector3.up * UnityEngine.Random.Range(-0.1f, 0.1f);
                    dir.Normalize();
                    var projectile = Instantiate(projPrefab, spawnPos, Quaternion.LookRotation(dir)).GetComponent<Projectile>();
                    if (projectile != null)
                    {
                        var hit = new HitData();
                        // Damage and speed come from the StaffIceShards item, not from this form's
                        // config.
                        hit.m_damage = staffDrop.m_itemData.m_shared.m_damages;
                        hit.SetAttacker(Player.m_localPlayer);
                        SkadiMagicSkill.TagCast(hit, 3);
                        projectile.Setup(Player.m_localPlayer, dir * velocity, -1f, hit, staffDrop.m_itemData, null);
                    }
                    yield return new WaitForSeconds(0.2f);
                }
            }
            else if (formRules.Form == SkadiProgression.FormType.Moder)
            {
                string trigger;
                string projName = null;
                int projCount = 1;
                float windup = 0.5f;
                bool isMelee = true;
                // Being airborne overrides the button, so a flying Moder always fires the 16-shot
                // iceball volley.
                if (isFlying || isLanding)
                {
                    trigger = "attack_iceball";
                    projName = "dragon_ice_projectile";
                    projCount = 16;
                    windup = 0.8f;
                    isMelee = false;
                }
                else if (button == 2)
                {
                    trigger = "attack_breath";
                    projName = "hatchling_cold_projectile";
                    projCount = 20;
                    windup = 0.5f;
                    isMelee = false;
                }
                else
                {
                    // The first roll picks bite half the time. Otherwise a second roll splits the
                    // claws, about 25% each.
                    trigger = UnityEngine.Random.value > 0.5f ? "attack_bite"
                            : UnityEngine.Random.value > 0.5f ? "attack_claw_left" : "attack_claw_right";
                }

                if (!isMelee && !TrySpendVolleyStamina(projCount)) yield break;
                // Only a ground breath marks IsBreathing. With wind-up 0.5 and 20 projectiles it
                // lasts 0.5 + 1.0 + 0.5 = 2.0 s.
                if (!isMelee && !isFlying && !isLanding)
                    breathingUntil = Time.time + windup + projCount * 0.05f + 0.5f;

                // The baseline is taken before the trigger is set, so a hit event raised right
                // after still counts.
                int line = AttackEvents; float started = Time.time;
                SetAttackTrigger(trigger);
                if (isMelee)
                {
                    yield return WaitForHit(line, started);
                    ExecuteMeleeDamage(MODER_MELEE_DAMAGE, MELEE_RADIUS, MeleeWeapon(trigger));
                }
                else
                {
                    yield return new WaitForSeconds(windup);
                }

                if (!isMelee && projName != null)
                {
                    var projPrefab = PrefabManager.Cache.GetPrefab<GameObject>(projName);
                    if (projPrefab == null) yield break;
                    var staffDrop = PrefabManager.Cache.GetPrefab<GameObject>("StaffIceShards")?.GetComponent<ItemDrop>();
                    if (staffDrop == null) yield break;
                    float velocity = staffDrop.m_itemData.m_shared.m_attack.m_projectileVel;

                    for (int shot = 0; shot < projCount; shot++)
                    {
                        // Volleys aim along the body's facing, not the camera look direction. They
                        // spawn 3 m ahead of the eye with up to 0.3 of random spread.
                        Vector3 dir = Player.m_localPlayer.transform.forward;
                        Vector3 spawnPos = Player.m_localPlayer.GetEyePoint() + dir * 3f;
                        if (projCount > 1)
                        {
                            Vector3 side = Vector3.Cross(Vector3.up, dir);
                            dir += side * UnityEngine.Random.Range(-0.3f, 0.3f) + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.3f);
                            dir.Normalize();
                        }
                        var projectile = Instantiate(projPrefab, spawnPos, Quaternion.LookRotation(dir)).GetComponent<Projectile>();
                        if (projectile != null)
                        {
                            var hit = new HitData();
                            hit.m_damage = staffDrop.m_itemData.m_shared.m_damages;
                            hit.SetAttacker(Player.m_localPlayer);
                            SkadiMagicSkill.TagCast(hit, projCount);
                            projectile.Setup(Player.m_localPlayer, dir * velocity, -1f, hit, staffDrop.m_itemData, null);
                        }
                        // Shots are 0.05 s apart, so a 16-shot volley takes about 0.8 s and a
                        // 20-shot one about 1 s.
                        if (projCount > 1)
                            yield return new WaitForSeconds(0.05f);
                    }
                }
            }
            else if (formRules.Form == SkadiProgression.FormType.SkeletonDragon)
            {
                string trigger = "attack_bite";
                string projName = null;
                int projCount = 1;
                float windup = 0.5f;
                bool isMelee = true;
                // Defaults describe a bite. The branches below replace only what differs for
                // breath or spin.
                float meleeDamage = FADER_MELEE_DAMAGE;
                float meleeRadius = MELEE_RADIUS;
                if (button == 2)
                {
                    trigger = "attack_flamebreath";
                    projName = "hatchling_cold_projectile";
                    // A 60-shard breath. Its stamina is still capped by MAX_VOLLEY_STAMINA, and it
                    // sets IsBreathing for 0.5 + 3.0 + 0.5 = 4.0 s.
                    projCount = 60;
                    windup = 0.5f;
                    isMelee = false;
                }
                else if (button == 1)
                {
                    trigger = "attack_Spin";
                    meleeDamage = FADER_SPIN_DAMAGE;
                    meleeRadius = FADER_SPIN_RADIUS;
                }
                else
                {
                    // A single roll splits bite and the two claws into roughly equal thirds.
                    float roll = UnityEngine.Random.value;
                    if (roll < 0.33f) trigger = "attack_bite";
                    else if (roll < 0.66f) trigger = "attack_ClawL";
                    else trigger = "attack_ClawR";
                }

                if (!isMelee && !TrySpendVolleyStamina(projCount)) yield break;
                if (!isMelee)
                    breathingUntil = Time.time + windup + projCount * 0.05f + 0.5f;

                int line = AttackEvents; float started = Time.time;
                SetAttackTrigger(trigger);
                if (isMelee)
                {
                    yield return WaitForHit(line, started);
                    ExecuteMeleeDamage(meleeDamage, meleeRadius, MeleeWeapon(trigger));
                }
                else
                {
                    yield return new WaitForSeconds(windup);
                }

                if (!isMelee && projName != null)
                {
                    var projPrefab = PrefabManager.Cache.GetPrefab<GameObject>(projName);
                    if (projPrefab == null) yield break;
                    var staffDrop = PrefabManager.Cache.GetPrefab<GameObject>("StaffIceShards")?.GetComponent<ItemDrop>();
                    if (staffDrop == null) yield break;
                    float velocity = staffDrop.m_itemData.m_shared.m_attack.m_projectileVel;
                    var frostTint = new Color(0.4f, 0.8f, 1f, 1f);

                    for (int shot = 0; shot < projCount; shot++)
                    {
                        Vector3 dir = Player.m_localPlayer.transform.forward;
                        // Spawns 4 m ahead with a tighter spread of 0.2 than Moder's volley.
                        Vector3 spawnPos = Player.m_localPlayer.GetEyePoint() + dir * 4f;
                        if (projCount > 1)
                        {
                            Vector3 side = Vector3.Cross(Vector3.up, dir);
                            dir += side * UnityEngine.Random.Range(-0.2f, 0.2f) + Vector3.up * UnityEngine.Random.Range(-0.2f, 0.2f);
                            dir.Normalize();
                        }
                        var projObject = Instantiate(projPrefab, spawnPos, Quaternion.LookRotation(dir));
                        var projectile = projObject.GetComponent<Projectile>();

                        // The breath is pure frost: any fire damage of the staff is moved to frost.
                        var hit = new HitData();
                        hit.m_damage = staffDrop.m_itemData.m_shared.m_damages;
                        // With staff damage of 10 fire and 5 frost, the hit carries 15 frost and 0
                        // fire.
                        hit.m_damage.m_frost += hit.m_damage.m_fire;
                        hit.m_damage.m_fire = 0f;
                        hit.SetAttacker(Player.m_localPlayer);
                        SkadiMagicSkill.TagCast(hit, projCount);
                        // The HitData is built even when the prefab has no Projectile component.
                        // Only Setup is skipped, and the object is still tinted.
                        if (projectile != null)
                            projectile.Setup(Player.m_localPlayer, dir * velocity, -1f, hit, staffDrop.m_itemData, null);

                        // Every particle system and light on the spawned object is recoloured to
                        // the frost tint.
                        foreach (var ps in projObject.GetComponentsInChildren<ParticleSystem>())
                        {
                            var main = ps.main;
                            main.startColor = frostTint;
                        }
                        foreach (var light in projObject.GetComponentsInChildren<Light>())
                            light.color = frostTint;

                        if (projCount > 1)
                            yield return new WaitForSeconds(0.05f);
                    }
                }
            }
        }

        /// <summary>
        /// Label used only in FormMelee log lines.
        /// </summary>
        private string FormLabel => formRules == null ? "Skadi form" : formRules.Form.ToString();

        // Creature weapon whose hit effect is played for a melee trigger.
        private string MeleeWeapon(string trigger)
        {
            // Maps a trigger to the creature weapon whose hit effect is played. The spin reuses
            // Fader_Claw_Left, and unknown triggers give null.
            bool isFader = formRules != null && formRules.Form == SkadiProgression.FormType.SkeletonDragon;
            switch (trigger)
            {
                case "attack_bite":
                    return isFader ? "Fader_Bite" : "dragon_bite";
                case "attack_claw_left":
                    return "dragon_claw_left";
                case "attack_claw_right":
                    return "dragon_claw_right";
                case "attack_ClawL":
                    return "Fader_Claw_Left";
                case "attack_ClawR":
                    return "Fader_Claw_Right";
                case "attack_Spin":
                    return "Fader_Claw_Left";
                default:
                    return null;
            }
        }

        private void ExecuteMeleeDamage(float baseDamage, float radius, string weapon)
        {
            if (Player.m_localPlayer == null) return;

            Vector3 origin = Player.m_localPlayer.transform.position;
            Vector3 forward = Player.m_localPlayer.transform.forward;
            // A normal swing is centred 2 m ahead and 1 m up. The spin recentres on the player
            // below.
            Vector3 center = origin + forward * 2f + Vector3.up * 1f;
            // Spin is inferred from the radius, not the trigger. Any swing whose radius reaches
            // FADER_SPIN_RADIUS is treated as a spin and ignores the arc check.
            bool isSpin = radius >= FADER_SPIN_RADIUS;
            // Damage grows with the Unarmed skill level. A base of 30 with skill 20 gives 50,
            // split below into 30 blunt and 20 frost.
            float damage = baseDamage + Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            if (isSpin)
                center = origin + Vector3.up * 1f;   // a spin hits all around the dragon

            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Collider[] colliders = Physics.OverlapSphere(center, radius, mask);
            FormMelee.LogSwing(FormLabel, colliders.Length);
            var weaponData = FormMelee.CreatureWeapon(weapon);
            // Tracks damaged objects so a target with several colliders in the sphere is hit only
            // once per swing. Targets that are not a MonoBehaviour have a null object and are not
            // de-duplicated.
            var alreadyHit = new HashSet<GameObject>();
            bool hitCharacter = false;

            foreach (var col in colliders)
            {
                // Skips the player's own colliders, its rigidbody children and the player as a
                // Character, so the swing never damages its own body.
                if (col.gameObject == Player.m_localPlayer.gameObject) continue;
                if (col.attachedRigidbody != null && col.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject) continue;

                var destructible = col.GetComponentInParent<IDestructible>();
                if (destructible == null) continue;
                var character = destructible as Character;
                if (character != null && character == Player.m_localPlayer) continue;
                var target = (destructible as MonoBehaviour)?.gameObject;
                if (target != null && alreadyHit.Contains(target)) continue;

                Vector3 hitPoint = col.bounds.center;
                Vector3 dir = (hitPoint - origin).normalized;
                // The angle is measured from the feet to each collider's bounds centre. Non-spin
                // swings only hit within 70 degrees of facing.
                float angle = Vector3.Angle(forward, dir);
                if (!isSpin && angle >= 70f)
                {
                    FormMelee.LogMiss(FormLabel, col, string.Format("outside the swing arc ({0:0} deg)", angle));
                    continue;
                }
                // The reach test starts 1.5 m up. A failure is logged with the blocking object's
                // name, and the target is skipped.
                if (!FormMelee.CanReach(origin + Vector3.up * 1.5f, center, col, destructible, out string blocker))
                {
                    FormMelee.LogMiss(FormLabel, col, "no clear line, blocked by '" + blocker + "'");
                    continue;
                }

                var hit = new HitData();
                hit.m_damage.m_blunt = damage * 0.6f;
                hit.m_damage.m_frost = damage * 0.4f;
                // Fixed push force, tool tier 0, and dodgeable and blockable flags apply the same
                // to every melee form.
                hit.m_pushForce = 40f;
                hit.m_point = hitPoint;
                hit.m_dir = dir;
                hit.m_skill = Skills.SkillType.Unarmed;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_toolTier = 0;
                hit.SetAttacker(Player.m_localPlayer);
                if (target != null) alreadyHit.Add(target);

                FormMelee.LogHit(FormLabel, destructible, damage);
                destructible.Damage(hit);
                FormMelee.GrantAdrenaline(destructible, 1f);
                if (weaponData != null)
                    weaponData.m_hitEffect.Create(hitPoint, Quaternion.identity);
                // The skill is raised at most once per swing, and only when a Character was hit.
                // Destructibles alone give no skill.
                if (character != null) hitCharacter = true;
            }

            if (hitCharacter)
                FormMelee.RaiseSkill(Skills.SkillType.Unarmed, 1f);
        }

        private void OnDestroy()
        {
            // Clears Active and unregisters, so DirectedFlight and other readers stop seeing this
            // instance.
            if (Active == this) Active = null;
            DirectedFlight.Unregister(this);
            if (Player.m_localPlayer != null)
            {
                // Resets the local flag and the ZDO key, so the player neither keeps flying nor
                // appears to others as flying after the form ends.
                SetFlying(false);
            }
        }
    }
}
