/*
 * Drives the local player while it is in a dragon form: flight toggling, animator parameters and
 * the form's attacks. Update reads input each frame, cycles flight through SetFlying (which writes
 * the player's private m_flying field by reflection and mirrors it to the network object), feeds
 * the animator, then gates attacks through CanAttackNow, HasAttackForButton and the cooldown
 * before starting PerformAttackCoroutine. That coroutine spends stamina, fires an animation
 * trigger, waits, then runs a melee sweep through ExecuteMeleeDamage or spawns projectiles whose
 * damage and speed come from the StaffIceShards item. Initialize must supply the form rules before
 * flight or attacks do anything.
 */
using System;
using System.Collections;
using UnityEngine;
using ParticleSystemModule = UnityEngine.ParticleSystem;

namespace RacesOfValheim
{
    public class DrakeFormBehavior : MonoBehaviour
    {
        /// <summary>
        /// Set in Start to the most recently started instance; OnDestroy clears it only if it still
        /// points here, so destroying an older instance cannot null out a newer one.
        /// </summary>
        public static DrakeFormBehavior Active { get; private set; }
        /// <summary>
        /// False while landing, even though the flight animation is still shown then.
        /// </summary>
        public bool IsFlying => isFlying;
        // True while a grounded Moder or a Fader breath attack is winding up or firing.
        public static bool IsBreathing => Time.time < breathingUntil;

        /// <summary>
        /// Looked up once in Start among child objects; when none is found every animator step is
        /// skipped.
        /// </summary>
        private Animator anim;
        /// <summary>
        /// Together with isLanding this forms three states: grounded (both false), flying (isFlying
        /// only) and landing (isLanding only), which lasts until the player touches ground.
        /// </summary>
        private bool isFlying = false;
        private bool isLanding = false;
        /// <summary>
        /// Stamped when an attack coroutine starts, so the cooldown runs from the start of an
        /// attack rather than its end.
        /// </summary>
        private float lastAttackTime = 0f;
        /// <summary>
        /// Network object key that carries the flight flag to other clients.
        /// </summary>
        public const string FlyingKey = "RacesOfValheim_SkadiFlying";
        /// <summary>
        /// Updated to the current time whenever flight starts or resumes.
        /// </summary>
        public float LastPoweredTime = 0f;

        /// <summary>
        /// Requires Player.m_localPlayer to be non-null; Start and OnDestroy check it, and Update
        /// returns early without a player.
        /// </summary>
        private void SetFlying(bool value)
        {
            HarmonyLib.Traverse.Create(Player.m_localPlayer).Field("m_flying").SetValue(value);
            
            ZNetView nv = Player.m_localPlayer.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                nv.GetZDO().Set(FlyingKey, value);
            }
        }
        /// <summary>
        /// Static and shared by every instance; -1 keeps IsBreathing false until the first breath
        /// attack sets it.
        /// </summary>
        private static float breathingUntil = -1f;

        /// <summary>
        /// Static counter appended to each replicated trigger so that firing the same trigger twice
        /// still changes the stored string, e.g. "attack_bite#4" followed by "attack_bite#5".
        /// </summary>
        private static int attackTriggerSeq = 0;
        public const string AttackTriggerKey = "RacesOfValheim_SkadiAttackTrigger";
        /// <summary>
        /// Null until Initialize runs; while null, both the flight toggle and every attack are
        /// disabled.
        /// </summary>
        private SkadiProgression.FormRules formRules;

        public void Initialize(SkadiProgression.FormRules rules)
        {
            formRules = rules;
        }

        /// <summary>
        /// Re-queries progression on every call instead of trusting the rules given at Initialize.
        /// For a Moder form it fetches GetHKeyRules(rank) and allows attacking only if those rules
        /// still name Moder and have CanAttackInForm set; a form with no matching case leaves
        /// current null and returns false.
        /// </summary>
        private bool CanAttackNow()
        {
            if (formRules == null) return false;
            int rank = BossProgressionManager.GetCurrentProgressionState();
            
            // Check that the current progression state still grants this form and allows attacking in it
            SkadiProgression.FormRules current = null;
            switch (formRules.Form)
            {
                case SkadiProgression.FormType.Drake: current = SkadiProgression.GetGKeyRules(rank); break;
                case SkadiProgression.FormType.Moder: current = SkadiProgression.GetHKeyRules(rank); break;
                case SkadiProgression.FormType.SkeletonDragon: current = SkadiProgression.GetJKeyRules(rank); break;
            }
            
            return current != null && current.Form == formRules.Form && current.CanAttackInForm;
        }
        /// <summary>
        /// These read the config entry on every access, so changed settings apply at once without
        /// recreating the behaviour.
        /// </summary>
        private static float ATTACK_COOLDOWN => SkadiConfig.FormAttackCooldown.Value;
        private static float STAMINA_PER_PROJECTILE => SkadiConfig.StaminaPerProjectile.Value;
        private static float MAX_VOLLEY_STAMINA => SkadiConfig.MaxVolleyStamina.Value;

        // Melee sweep settings
        private static float MELEE_RADIUS => SkadiConfig.MeleeRadius.Value;
        private static float MODER_MELEE_DAMAGE => SkadiConfig.ModerMeleeDamage.Value;
        private static float FADER_MELEE_DAMAGE => SkadiConfig.FaderMeleeDamage.Value;
        private static float FADER_SPIN_DAMAGE => SkadiConfig.FaderSpinDamage.Value;
        private static float FADER_SPIN_RADIUS => SkadiConfig.FaderSpinRadius.Value;

        private void Start()
        {
            Active = this;
            anim = GetComponentInChildren<Animator>();
            
            if (Player.m_localPlayer != null)
            {
                SetFlying(false);
            }
        }

        /// <summary>
        /// Scans the animator's parameters for a Trigger with exactly this name. Only when it is
        /// found is it fired locally and published as "name#sequence" under AttackTriggerKey; an
        /// unknown name logs a warning and nothing is replicated.
        /// </summary>
        private void SetAttackTrigger(string trigger)
        {
            if (anim == null) return;
            foreach (var param in anim.parameters)
            {
                if (param.type == AnimatorControllerParameterType.Trigger && param.name == trigger)
                {
                    anim.SetTrigger(trigger);
                    // Replicate the trigger to remote clients via a networked ZDO string.
                    ZNetView nv = Player.m_localPlayer?.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        attackTriggerSeq++;
                        nv.GetZDO().Set(AttackTriggerKey, trigger + "#" + attackTriggerSeq);
                    }
                    return;
                }
            }
            Jotunn.Logger.LogWarning($"[SkadiFormDebug] {formRules?.Form}: no trigger named '{trigger}' on this animator.");
        }

        private void Update()
        {
            // No flight handling, animation updates or attacks while there is no local player or
            // it is dead.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;

            // Toggle flight
            if (RaceInput.Allowed
                && (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.FlightToggleKey.Value) || RaceInput.PadAttackDown(1))
                && formRules != null
                && formRules.Form != SkadiProgression.FormType.SkeletonDragon) // Fader cannot fly
            {
                // Each press advances a cycle: grounded goes to flying, flying goes to landing,
                // and a press during landing resumes flight. SkeletonDragon is excluded, so for
                // Fader the gamepad button used here only reaches the spin attack below.
                if (!isFlying && !isLanding)
                {
                    isFlying = true;
                    LastPoweredTime = Time.time;
                    SetFlying(true);
                }
                else if (isFlying && !isLanding)
                {
                    // Clearing m_flying lets the player fall; landing then lasts until ground
                    // contact is detected.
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
            // While descending, the player's recorded peak air altitude is pinned to the current
            // height each frame if the field exists, so the drop from flight is measured from
            // where the player is now rather than from the highest point reached.
            if (isLanding)
            {
                var maxAirAlt = HarmonyLib.Traverse.Create(Player.m_localPlayer).Field("m_maxAirAltitude");
                if (maxAirAlt.FieldExists())
                {
                    maxAirAlt.SetValue(Player.m_localPlayer.transform.position.y);
                }
                if (Player.m_localPlayer.IsOnGround())
                {
                    isLanding = false;
                }
            }
            
            if (anim != null)
            {
                // onGround is forced false while flying or landing, and the flying bool covers
                // landing, so the flight animation stays on until touchdown.
                bool onGround = !isFlying && !isLanding && Player.m_localPlayer.IsOnGround();
                anim.SetBool("onGround", onGround);
                anim.SetBool("flying", isFlying || isLanding);
                
                // Only horizontal speed drives the animation: a velocity of (3, -10, 4) gives
                // forward_speed 5.
                Vector3 vel = Player.m_localPlayer.GetVelocity();
                vel.y = 0f;
                float currentSpeed = vel.magnitude;
                anim.SetFloat("forward_speed", currentSpeed);
            }

            // Attacks
            if (CanAttackNow() && RaceInput.Allowed)
            {
                
                // Primary attack (Left click)
                if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.PrimaryAttackKey.Value) || RaceInput.PadAttackDown(0))
                {
                    // The inputs are checked as an else-if chain, so at most one attack starts per
                    // frame, and primary wins when several are pressed. With a cooldown of 2 and
                    // the last attack at 10.0 s, a press at 11.5 s is ignored.
                    if (HasAttackForButton(0) && Time.time - lastAttackTime >= ATTACK_COOLDOWN)
                    {
                        StartCoroutine(PerformAttackCoroutine(0));
                    }
                }
                // Attack Bite / Breath (R)
                else if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.BreathAttackKey.Value) || RaceInput.PadAttackDown(2))
                {
                    if (HasAttackForButton(2) && Time.time - lastAttackTime >= ATTACK_COOLDOWN)
                    {
                        StartCoroutine(PerformAttackCoroutine(2));
                    }
                }
                // Spin Attack (T) - Only for Fader
                else if (RaceInput.IsDownIgnoringHeldKeys(SkadiConfig.SpinAttackKey.Value) || RaceInput.PadAttackDown(1))
                {
                    // Spin needs both the Fader form and HasAttackForButton; other forms pressing
                    // this input get nothing here.
                    if (formRules.Form == SkadiProgression.FormType.SkeletonDragon && HasAttackForButton(1))
                    {
                        if (Time.time - lastAttackTime >= ATTACK_COOLDOWN)
                        {
                            StartCoroutine(PerformAttackCoroutine(1));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drake accepts only button 0, and Moder while flying or landing accepts only button 2,
        /// which becomes the ice ball volley. Every other form and button combination passes, and
        /// the spin is restricted to Fader separately in Update.
        /// </summary>
        private bool HasAttackForButton(int button)
        {
            if (formRules == null) return false;
            
            if (formRules.Form == SkadiProgression.FormType.Drake && button != 0) return false; // Drake only has button 0
            if ((isFlying || isLanding) && formRules.Form == SkadiProgression.FormType.Moder && button != 2) return false; // Moder only has button 2 while flying
            return true;
        }

        /// <summary>
        /// Spends a capped amount of stamina for a projectile volley. Returns false and shows a
        /// message when the player does not have enough stamina.
        /// </summary>
        private bool TrySpendVolleyStamina(int projCount)
        {
            // Cost is capped: with 2 stamina per projectile and a cap of 30, a 20-projectile
            // breath costs 30 rather than 40. The check comes before UseStamina, so a failed
            // attempt spends nothing.
            float cost = Mathf.Min(STAMINA_PER_PROJECTILE * projCount, MAX_VOLLEY_STAMINA);
            if (!Player.m_localPlayer.HaveStamina(cost))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_skadi_not_enough_stamina"));
                return false;
            }
            Player.m_localPlayer.UseStamina(cost);
            return true;
        }

        private System.Collections.IEnumerator PerformAttackCoroutine(int button)
        {
            // The cooldown and its icon start before any stamina or prefab check, so an attack
            // that aborts for lack of stamina still starts the cooldown.
            lastAttackTime = Time.time;
            SkadiRace.ApplyCooldownIcon("SE_SkadiAttackCooldown", ATTACK_COOLDOWN);

            if (formRules.Form == SkadiProgression.FormType.Drake)
            {
                // Update never sends button 2 for Drake because HasAttackForButton rejects it;
                // this keeps the coroutine consistent if called otherwise.
                if (button == 2) yield break; // No R attack for Drake
                // The Drake volley is always three projectiles.
                if (!TrySpendVolleyStamina(3)) yield break;

                if (anim != null)
                {
                    anim.SetTrigger("attack");
                }

                // Delay between the attack animation and the first shot.
                yield return new WaitForSeconds(0.3f);

                // Prefabs are looked up after stamina is spent, so a missing prefab ends the
                // volley with the stamina already gone.
                var projPrefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("hatchling_cold_projectile");
                if (projPrefab == null) yield break;

                var staffDrop = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("StaffIceShards")?.GetComponent<ItemDrop>();
                if (staffDrop == null) yield break;

                // Projectile speed and damage are taken from the StaffIceShards item's shared data
                // rather than from config.
                float velocity = staffDrop.m_itemData.m_shared.m_attack.m_projectileVel;

                for (int i = 0; i < 3; i++)
                {
                    // Position and aim are recomputed for every shot, so turning during the 0.2 s
                    // gaps steers later projectiles. The sideways axis is Cross(up, dir), and the
                    // aim is jittered by up to 0.1 sideways and vertically before normalising.
                    Vector3 spawnPos = Player.m_localPlayer.GetEyePoint() + Player.m_localPlayer.GetLookDir() * 1.5f;
                    Vector3 dir = Player.m_localPlayer.GetLookDir();
                    Vector3 spread = Vector3.Cross(Vector3.up, dir);
                    dir = dir + spread * UnityEngine.Random.Range(-0.1f, 0.1f) + Vector3.up * UnityEngine.Random.Range(-0.1f, 0.1f);
                    dir.Normalize();

                    GameObject proj = GameObject.Instantiate(projPrefab, spawnPos, Quaternion.LookRotation(dir));

                    Projectile projectile = proj.GetComponent<Projectile>();
                    if (projectile != null)
                    {
                        HitData hit = new HitData();
                        hit.m_damage = staffDrop.m_itemData.m_shared.m_damages;
                        hit.SetAttacker(Player.m_localPlayer);
                        // Passes the volley size of three as the second argument.
                        SkadiMagicSkill.TagCast(hit, 3);
                        projectile.Setup(Player.m_localPlayer, dir * velocity, -1f, hit, staffDrop.m_itemData, null);
                    }

                    // With the opening 0.3 s delay, the three shots leave at about 0.3, 0.5 and
                    // 0.7 s.
                    yield return new WaitForSeconds(0.2f);
                }
            }
            else if (formRules.Form == SkadiProgression.FormType.Moder)
            {
                string trigger = "attack_bite";
                string projName = null;
                int projCount = 1;
                float wait = 0.5f;
                bool isMelee = true;

                // Being airborne overrides the button: flying or landing always produces the
                // 16-shot ice ball volley, grounded R gives the 20-shot breath, and anything else
                // is melee.
                if (isFlying || isLanding)
                {
                    trigger = "attack_iceball";
                    projName = "dragon_ice_projectile";
                    projCount = 16;
                    wait = 0.8f;
                    isMelee = false; 
                }
                else if (button == 2) // R
                {
                    trigger = "attack_breath";
                    projName = "hatchling_cold_projectile";
                    projCount = 20;
                    wait = 0.5f;
                    isMelee = false;
                }
                else // LMB
                {
                    float r = UnityEngine.Random.value;
                    // r above 0.5 picks the bite (50%), r from 0.25 to 0.5 the left claw (25%),
                    // and the rest the right claw (25%).
                    trigger = r > 0.5f ? "attack_bite" : (r > 0.25f ? "attack_claw_left" : "attack_claw_right");
                    isMelee = true;
                    wait = 0.5f;
                }

                // Melee attacks cost no stamina.
                if (!isMelee && !TrySpendVolleyStamina(projCount)) yield break;

                // Only grounded ranged attacks set the breathing window. For the breath, 0.5 wait
                // + 20 × 0.05 + 0.5 margin keeps IsBreathing true for 2.0 s from now, covering the
                // wind-up and the projectile stream.
                if (!isMelee && !isFlying && !isLanding)
                {
                    breathingUntil = Time.time + wait + projCount * 0.05f + 0.5f;
                }
                
                SetAttackTrigger(trigger);
                
                // The damage or projectiles come after this delay to line up with the animation.
                yield return new WaitForSeconds(wait);

                // The sweep uses the player's position and facing at this moment, after the wait.
                if (isMelee) ExecuteMeleeDamage(MODER_MELEE_DAMAGE, MELEE_RADIUS);

                if (!isMelee && projName != null)
                {
                    var projPrefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(projName);
                    if (projPrefab == null) yield break;

                    var staffDrop = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("StaffIceShards")?.GetComponent<ItemDrop>();
                    if (staffDrop == null) yield break;

                    float velocity = staffDrop.m_itemData.m_shared.m_attack.m_projectileVel;

                    for (int i = 0; i < projCount; i++)
                    {
                        // Moder volleys follow body facing (transform.forward), not the camera
                        // look direction, and spawn 3 m ahead of the eye point.
                        Vector3 dir = Player.m_localPlayer.transform.forward;
                        Vector3 spawnPos = Player.m_localPlayer.GetEyePoint() + dir * 3f;

                        // A single projectile is neither spread nor followed by a delay.
                        if (projCount > 1)
                        {
                            Vector3 spread = Vector3.Cross(Vector3.up, dir);
                            dir = dir + spread * UnityEngine.Random.Range(-0.3f, 0.3f) + Vector3.up * UnityEngine.Random.Range(-0.3f, 0.3f);
                            dir.Normalize();
                        }

                        var go = GameObject.Instantiate(projPrefab, spawnPos, Quaternion.LookRotation(dir));
                        var projComp = go.GetComponent<Projectile>();

                        if (projComp != null)
                        {
                            var hitData = new HitData();
                            hitData.m_damage = staffDrop.m_itemData.m_shared.m_damages;
                            hitData.SetAttacker(Player.m_localPlayer);
                            // The volley size passed here is 16 or 20, depending on the attack
                            // chosen above.
                            SkadiMagicSkill.TagCast(hitData, projCount);

                            projComp.Setup(Player.m_localPlayer, dir * velocity, -1f, hitData, staffDrop.m_itemData, null);
                        }

                        if (projCount > 1) yield return new WaitForSeconds(0.05f);
                    }
                }
            }
            else if (formRules.Form == SkadiProgression.FormType.SkeletonDragon)
            {
                string trigger = "attack_bite";
                string projName = null;
                int projCount = 1;
                float wait = 0.5f;
                bool isMelee = true;

                // The spin swaps in its own damage and radius; ExecuteMeleeDamage recognises the
                // spin from that radius.
                float meleeDmg = FADER_MELEE_DAMAGE;
                float meleeRadius = MELEE_RADIUS;

                if (button == 2) // R
                {
                    trigger = "attack_flamebreath";
                    projName = "hatchling_cold_projectile";
                    projCount = 60;
                    wait = 0.5f;
                    isMelee = false;
                }
                else if (button == 1) // T
                {
                    trigger = "attack_Spin";
                    isMelee = true;
                    wait = 0.5f;
                    meleeDmg = FADER_SPIN_DAMAGE;
                    meleeRadius = FADER_SPIN_RADIUS;
                }
                else // LMB
                {
                    float r = UnityEngine.Random.value;
                    // Roughly equal thirds: r below 0.33 bites, below 0.66 uses the left claw,
                    // otherwise the right claw.
                    trigger = r < 0.33f ? "attack_bite" : (r < 0.66f ? "attack_ClawL" : "attack_ClawR");
                    isMelee = true;
                    wait = 0.5f;
                }

                if (!isMelee && !TrySpendVolleyStamina(projCount)) yield break;

                // Every Fader ranged attack sets the breathing window; with 60 projectiles that is
                // 0.5 + 3.0 + 0.5 = 4.0 s.
                if (!isMelee)
                {
                    breathingUntil = Time.time + wait + projCount * 0.05f + 0.5f;
                }

                SetAttackTrigger(trigger);
                
                yield return new WaitForSeconds(wait);

                if (isMelee) ExecuteMeleeDamage(meleeDmg, meleeRadius);

                if (!isMelee && projName != null)
                {
                    var projPrefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(projName);
                    if (projPrefab == null) yield break;

                    var staffDrop = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("StaffIceShards")?.GetComponent<ItemDrop>();
                    if (staffDrop == null) yield break;

                    float velocity = staffDrop.m_itemData.m_shared.m_attack.m_projectileVel;

                    for (int i = 0; i < projCount; i++)
                    {
                        Vector3 dir = Player.m_localPlayer.transform.forward;
                        // Spawned 4 m ahead of the eye point, with a spread of up to 0.2 on each
                        // axis.
                        Vector3 spawnPos = Player.m_localPlayer.GetEyePoint() + dir * 4f;

                        if (projCount > 1)
                        {
                            Vector3 spread = Vector3.Cross(Vector3.up, dir);
                            dir = dir + spread * UnityEngine.Random.Range(-0.2f, 0.2f) + Vector3.up * UnityEngine.Random.Range(-0.2f, 0.2f);
                            dir.Normalize();
                        }

                        var go = GameObject.Instantiate(projPrefab, spawnPos, Quaternion.LookRotation(dir));
                        var projComp = go.GetComponent<Projectile>();
                        
                        var hitData = new HitData();
                        hitData.m_damage = staffDrop.m_itemData.m_shared.m_damages;
                        // Fire damage is folded into frost, e.g. fire 10 and frost 5 become frost
                        // 15 and fire 0.
                        hitData.m_damage.m_frost += hitData.m_damage.m_fire;
                        hitData.m_damage.m_fire = 0f;
                        hitData.SetAttacker(Player.m_localPlayer);
                        SkadiMagicSkill.TagCast(hitData, projCount);

                        if (projComp != null)
                        {
                            projComp.Setup(Player.m_localPlayer, dir * velocity, -1f, hitData, staffDrop.m_itemData, null);
                        }

                        // Recolors every child particle system's start color and every light to
                        // the same light blue.
                        var rend = go.GetComponentsInChildren<ParticleSystemModule>();
                        foreach (var ps in rend) {
                            var main = ps.main;
                            main.startColor = new Color(0.4f, 0.8f, 1f, 1f);
                        }
                        var lights = go.GetComponentsInChildren<Light>();
                        foreach (var l in lights) {
                            l.color = new Color(0.4f, 0.8f, 1f, 1f);
                        }

                        // At 0.05 s per shot, the 60-projectile stream lasts about 3 s.
                        if (projCount > 1) yield return new WaitForSeconds(0.05f);
                    }
                }
            }
        }

        /// <summary>
        /// Damage is the base value plus the player's Unarmed skill level, split 60% blunt and 40%
        /// frost; base 30 with skill 20 gives 50, so 30 blunt and 20 frost. A normal swing is
        /// centred 2 m ahead of the player and 1 m up.
        /// </summary>
        private void ExecuteMeleeDamage(float baseDamage, float radius)
        {
            if (Player.m_localPlayer == null) return;
            
            Vector3 playerPos = Player.m_localPlayer.transform.position;
            Vector3 playerFwd = Player.m_localPlayer.transform.forward;
            
            Vector3 centerPoint = playerPos + playerFwd * 2f + Vector3.up * 1f;
            
            // Any call whose radius reaches FADER_SPIN_RADIUS is handled as the 360° spin,
            // including a normal melee if MeleeRadius is configured that large.
            bool is360Spin = radius >= FADER_SPIN_RADIUS;
            float baseSkillDmg = baseDamage + Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            
            if (is360Spin)
            {
                // The spin is centred on the player at chest height, so targets behind the player
                // are also caught.
                centerPoint = playerPos + Vector3.up * 1.0f;
            }

            int layermask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            // One target can return several colliders here; hitObjects below makes sure it is
            // damaged only once.
            Collider[] hitColliders = Physics.OverlapSphere(centerPoint, radius, layermask);
            
            System.Collections.Generic.HashSet<GameObject> hitObjects = new System.Collections.Generic.HashSet<GameObject>();

            foreach (var hitCol in hitColliders)
            {
                // Skips the player's own colliders, whether directly or through their attached
                // rigidbody.
                if (hitCol.gameObject == Player.m_localPlayer.gameObject) continue;
                if (hitCol.attachedRigidbody != null && hitCol.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject) continue;

                IDestructible dest = hitCol.GetComponentInParent<IDestructible>();
                if (dest != null)
                {
                    Character ch = dest as Character;
                    if (ch != null && ch == Player.m_localPlayer) continue;

                    var mb = dest as MonoBehaviour;
                    GameObject objGo = mb?.gameObject;
                    if (objGo != null)
                    {
                        // Deduplication works only for destructibles that are MonoBehaviours with
                        // a GameObject.
                        if (hitObjects.Contains(objGo)) continue;
                    }

                    // The aim point is the collider's bounds centre, and the direction is measured
                    // from the player's feet position.
                    Vector3 hitPos = hitCol.bounds.center;
                    Vector3 attemptedDir = (hitPos - playerPos).normalized;

                    // Outside the spin, only targets within 70° of facing are hit, which gives a
                    // 140° cone.
                    if (!is360Spin && Vector3.Angle(playerFwd, attemptedDir) >= 70f)
                    {
                        continue; // Outside arc
                    }

                    // Line of sight check against the environment
                    if (Physics.Linecast(playerPos + Vector3.up * 1.5f, hitPos, out RaycastHit losHit, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"))
                        && losHit.collider.GetComponentInParent<IDestructible>() != dest)
                    {
                        // Skipped when a linecast from 1.5 m above the feet to the target meets
                        // environment geometry belonging to something else; a hit on the target's
                        // own collider does not block it.
                        continue;
                    }
                    
                    HitData meleeHit = new HitData();
                    meleeHit.m_damage.m_blunt = baseSkillDmg * 0.6f;
                    meleeHit.m_damage.m_frost = baseSkillDmg * 0.4f;
                    // Fixed knockback; the hit counts toward the Unarmed skill and can be dodged
                    // or blocked.
                    meleeHit.m_pushForce = 40f;
                    meleeHit.m_point = hitPos;
                    meleeHit.m_dir = attemptedDir;
                    meleeHit.m_skill = Skills.SkillType.Unarmed;
                    meleeHit.m_dodgeable = true;
                    meleeHit.m_blockable = true;
                    meleeHit.m_hitType = HitData.HitType.PlayerHit;
                    meleeHit.m_toolTier = 0;
                    meleeHit.SetAttacker(Player.m_localPlayer);

                    // Recorded before Damage so that later colliders of the same object are
                    // skipped.
                    if (objGo != null) hitObjects.Add(objGo);
                    dest.Damage(meleeHit);
                }
            }
        }

        /// <summary>
        /// Ends flight on the player and on the network object so that leaving the form never
        /// leaves the player flying.
        /// </summary>
        private void OnDestroy()
        {
            if (Active == this) Active = null;

            if (Player.m_localPlayer != null)
            {
                SetFlying(false);
            }
        }
    }
}
