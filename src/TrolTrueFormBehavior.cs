using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    // Drives the local player's troll true form: mirrors locomotion onto the model,
    // plays its attacks and lands their hits.

    public class TrolTrueFormBehavior : MonoBehaviour
    {
        private const float HitEventTimeout = 1.5f;

        private Animator anim;
        private Animator playerAnim;
        private readonly FormLocomotion locomotion = new FormLocomotion();
        private readonly HashSet<string> triggers = new HashSet<string>();
        private bool isAttacking;
        private float busySince = -1f;
        private GameObject heldLog;
        private string heldLogName;

        public bool IsAttacking { get { return isAttacking; } }

        // One flag: publish on every change, clear on destroy.

        private void SetAttacking(bool on)
        {
            isAttacking = on;
            TrolTrueFormModel.LocalAttacking = on;
        }

        private void OnDestroy()
        {
            TrolTrueFormModel.LocalAttacking = false;
        }

        // The model only replays triggers its controller declares, so discover them once.
        private void Start()
        {
            anim = GetComponentInChildren<Animator>();

            Transform visual = Player.m_localPlayer != null ? Player.m_localPlayer.transform.Find("Visual") : null;
            if (visual != null)
                playerAnim = visual.GetComponent<Animator>();

            if (anim != null)
            {
                foreach (AnimatorControllerParameter parameter in anim.parameters)
                {
                    if (parameter.type == AnimatorControllerParameterType.Trigger)
                        triggers.Add(parameter.name);
                }
            }
        }

        // Hides Visual in LateUpdate, after everything that might have toggled it back.
        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            PlayerVisualHider.Hide(player.transform.Find("Visual"), "trol-trueform-local", true);
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || anim == null || playerAnim == null)
                return;

            transform.localScale = Vector3.one * TrolTrueFormModel.ScaleFor(player);

            ItemDrop.ItemData rightItem = Traverse.Create(player).Field<ItemDrop.ItemData>("m_rightItem").Value;
            TrolTrueFormModel.UpdateHeldLog(gameObject, rightItem != null ? rightItem.m_dropPrefab : null, ref heldLog, ref heldLogName);

            if (FormAnimGuard.Stuck(isAttacking, ref busySince))
            {
                StopAllCoroutines();
                SetAttacking(false);
            }

            if (isAttacking || player.IsDead())
                return;

            if (!locomotion.Mirror(anim, playerAnim, player) || !RaceInput.Allowed)
                return;

            bool holdingLog = heldLogName != null;
            if (RaceInput.AttackDown(0))
            {
                Play(holdingLog ? TrolTrueFormModel.AttackKind.LogSwingH : TrolTrueFormModel.AttackKind.Punch);
                return;
            }
            if (RaceInput.AttackDown(1))
                Play(holdingLog ? TrolTrueFormModel.AttackKind.LogSwingV : TrolTrueFormModel.AttackKind.Slam);
        }

        private void Play(TrolTrueFormModel.AttackKind kind)
        {
            TrolTrueFormModel.Profile profile = TrolTrueFormModel.Get(kind);
            if (profile == null && kind == TrolTrueFormModel.AttackKind.LogSwingH)
                profile = TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Punch);
            if (profile == null && kind == TrolTrueFormModel.AttackKind.LogSwingV)
                profile = TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Slam);
            if (profile == null)
                return;

            bool log = kind == TrolTrueFormModel.AttackKind.LogSwingH || kind == TrolTrueFormModel.AttackKind.LogSwingV;
            bool slam = kind == TrolTrueFormModel.AttackKind.Slam && profile == TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Slam);
            StartCoroutine(AttackRoutine(profile, log, slam));
        }

        // One throw at a time. Returns the model's attack-event count as of firing time.
        public int PlayThrow()
        {
            TrolTrueFormModel.Profile profile = TrolTrueFormModel.Get(TrolTrueFormModel.AttackKind.Throw);
            if (profile == null || isAttacking)
                return -1;

            int events = TrolTrueFormModel.AttackEvents;
            StartCoroutine(ThrowRoutine(profile));
            return events;
        }

        private IEnumerator ThrowRoutine(TrolTrueFormModel.Profile profile)
        {
            SetAttacking(true);
            Fire(profile.Trigger);
            yield return WaitForClip(0f);
            SetAttacking(false);
        }

        // The strike fires on the model's hit event or the safety timeout; the clip
        // then plays out so the body recovers.
        private IEnumerator AttackRoutine(TrolTrueFormModel.Profile profile, bool log, bool slam)
        {
            SetAttacking(true);
            Player player = Player.m_localPlayer;
            int baseline = TrolTrueFormModel.AttackEvents;
            Fire(profile.Trigger);
            profile.Shared.m_startEffect.Create(player.transform.position, player.transform.rotation, player.transform, 1f, -1, default(ZDOID));

            float started = Time.time;
            while (TrolTrueFormModel.AttackEvents == baseline && Time.time - started < HitEventTimeout)
                yield return null;

            if (player != null && !player.IsDead())
            {
                float scale = transform.localScale.x;
                int hits;
                if (slam)
                {
                    hits = TrolTrueFormHit.Slam(player, profile, scale);
                }
                else
                {
                    profile.Shared.m_triggerEffect.Create(player.transform.position, player.transform.rotation, player.transform, 1f, -1, default(ZDOID));
                    hits = TrolTrueFormHit.Sweep(player, profile, scale);
                }

                if (hits > 0)
                {
                    player.RaiseSkill(Skills.SkillType.Clubs, 1f);
                    if (log)
                        WearLog(player);
                }
            }

            yield return WaitForClip(Time.time - started);
            SetAttacking(false);
        }

        // Animator parameters are case-sensitive and only exist on controllers that declare them.
        private void Fire(string trigger)
        {
            if (anim == null || string.IsNullOrEmpty(trigger) || !triggers.Contains(trigger))
                return;

            try
            {
                anim.SetFloat("forward_speed", 0f);
            }
            catch
            {
            }
            try
            {
                anim.SetFloat("sideway_speed", 0f);
            }
            catch
            {
            }

            anim.SetTrigger(trigger);
            TrolTrueFormModel.PublishAttackTrigger(Player.m_localPlayer, trigger);
        }

        private IEnumerator WaitForClip(float alreadySpent = 0f)
        {
            yield return null;

            float length = 1.2f;
            if (anim != null)
            {
                AnimatorClipInfo[] clips = anim.IsInTransition(0) ? anim.GetNextAnimatorClipInfo(0) : anim.GetCurrentAnimatorClipInfo(0);
                if (clips != null && clips.Length != 0 && clips[0].clip != null)
                    length = clips[0].clip.length;
            }

            float remaining = Mathf.Clamp(length, 0.6f, 3f) - alreadySpent;
            if (remaining > 0f)
                yield return new WaitForSeconds(remaining);
        }

        private static void WearLog(Player player)
        {
            ItemDrop.ItemData item = Traverse.Create(player).Field<ItemDrop.ItemData>("m_rightItem").Value;
            if (item == null || item.m_dropPrefab == null || !item.m_dropPrefab.name.StartsWith("TrolWeapon_"))
                return;

            item.m_durability = Mathf.Max(0f, item.m_durability - TrolConfig.LogWeaponDurabilityDrainPerHit.Value);
        }
    }

    internal static class TrolTrueFormHit
    {
        private const string FormLabel = "Troll";
        private const string SlamAoeFallback = "troll_groundslam_aoe";
        private const string CraterPrefab = "digg_v3";

        private static readonly int Mask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "terrain", "character", "character_net", "character_ghost",
            "hitbox", "character_noenv", "vehicle");

        private static readonly int GroundMask = LayerMask.GetMask(
            "terrain", "Default", "static_solid", "piece");

        // The slam spawns the weapon's trigger Aoe (or the troll's ground slam Aoe)
        // at its seat in front of the body; terrain there gets a crater.
        public static int Slam(Player player, TrolTrueFormModel.Profile profile, float costumeScale)
        {
            float range = Mathf.Max(2f, profile.Range * costumeScale * TrolConfig.TrueFormAttackReach.Value);
            Vector3 seat = player.transform.position + player.transform.forward * (range * 0.5f);

            bool onTerrain = false;
            RaycastHit ground;
            if (Physics.Raycast(seat + Vector3.up * 3f, Vector3.down, out ground, 8f, GroundMask))
            {
                seat = ground.point;
                onTerrain = ground.collider != null && ground.collider.GetComponent<Heightmap>() != null;
            }

            HitData.DamageTypes damage = TrolTrueFormModel.DamageFor(player, profile);
            damage.m_chop = Mathf.Max(damage.m_chop, damage.m_blunt);
            damage.m_pickaxe = Mathf.Max(damage.m_pickaxe, damage.m_blunt);

            HitData hit = new HitData();
            hit.m_damage = damage;
            hit.m_pushForce = profile.PushForce;
            hit.m_skill = Skills.SkillType.Clubs;
            hit.m_toolTier = (short)profile.ToolTier;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(player);

            profile.Shared.m_triggerEffect.Create(seat, player.transform.rotation, null, 1f, -1, default(ZDOID));
            profile.Shared.m_hitTerrainEffect.Create(seat, Quaternion.identity, null, 1f, -1, default(ZDOID));

            GameObject aoePrefab = profile.Shared.m_attack.m_spawnOnTrigger;
            if (aoePrefab == null)
                aoePrefab = PrefabManager.Cache.GetPrefab<GameObject>(SlamAoeFallback);

            bool spawned = false;
            if (aoePrefab != null)
            {
                GameObject instance = UnityEngine.Object.Instantiate(aoePrefab, seat, Quaternion.identity);
                Aoe aoe = instance.GetComponent<Aoe>();
                if (aoe != null)
                {
                    aoe.m_useAttackSettings = true;
                    aoe.m_hitFriendly = false;
                    aoe.m_hitOwner = false;
                    aoe.m_hitProps = true;
                    aoe.m_radius = Mathf.Max(aoe.m_radius, range * 0.6f);
                    aoe.Setup(player, player.transform.forward, -1f, hit, null, null);
                    spawned = true;
                }
                else
                {
                    UnityEngine.Object.Destroy(instance);
                }
            }

            if (!spawned)
                SphereHit(player, seat + Vector3.up, range * 0.7f, 180f, damage, profile);

            if (TrolConfig.TrueFormSlamCrater.Value && onTerrain && PrivateArea.CheckAccess(seat, 0f, false, false))
            {
                GameObject crater = PrefabManager.Cache.GetPrefab<GameObject>(CraterPrefab);
                if (crater != null)
                    UnityEngine.Object.Instantiate(crater, seat, Quaternion.identity);
            }

            Jotunn.Logger.LogInfo(
                string.Format("[Trol] Ground slam: aoe '{0}' spawned={1}, ", aoePrefab != null ? aoePrefab.name : "none", spawned) +
                string.Format("range {0:0.0}, onTerrain={1}.", range, onTerrain));
            return 1;
        }

        public static int Sweep(Player player, TrolTrueFormModel.Profile profile, float costumeScale)
        {
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            float range = Mathf.Max(2f, profile.Range * costumeScale * TrolConfig.TrueFormAttackReach.Value);
            Vector3 center = origin + forward * (range * 0.55f) + Vector3.up * Mathf.Max(1f, profile.Height * costumeScale);
            float radius = range * 0.6f + 0.75f;
            float halfAngle = Mathf.Max(75f, profile.Angle * 0.5f);
            return SphereHit(player, center, radius, halfAngle, TrolTrueFormModel.DamageFor(player, profile), profile);
        }

        private static int SphereHit(Player player, Vector3 center, float radius, float halfAngle, HitData.DamageTypes damage, TrolTrueFormModel.Profile profile)
        {
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            Collider[] colliders = Physics.OverlapSphere(center, radius, Mask);
            FormMelee.LogSwing(FormLabel, colliders.Length);

            HashSet<GameObject> struck = new HashSet<GameObject>();
            int hits = 0;
            foreach (Collider collider in colliders)
            {
                if (collider.gameObject == player.gameObject)
                    continue;
                if (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == player.gameObject)
                    continue;

                IDestructible target = collider.GetComponentInParent<IDestructible>();
                if (target == null)
                    continue;

                Character character = target as Character;
                if (character != null && character == player)
                    continue;

                MonoBehaviour behaviour = target as MonoBehaviour;
                GameObject owner = behaviour != null ? behaviour.gameObject : null;
                if (owner != null && struck.Contains(owner))
                    continue;

                Vector3 point = collider.bounds.center;
                Vector3 flat = point - origin;
                flat.y = 0f;
                float angle = flat.sqrMagnitude > 0.0001f ? Vector3.Angle(forward, flat) : 0f;

                string blocker;
                if (angle > halfAngle)
                {
                    FormMelee.LogMiss(FormLabel, collider, string.Format("outside the swing arc ({0:0} deg)", angle));
                }
                else if (!FormMelee.CanReach(player.GetEyePoint(), center, collider, target, out blocker))
                {
                    FormMelee.LogMiss(FormLabel, collider, "no clear line, blocked by '" + blocker + "'");
                }
                else
                {
                    HitData hit = new HitData();
                    hit.m_damage = damage;
                    hit.m_point = point;
                    hit.m_dir = (point - origin).normalized;
                    hit.m_pushForce = profile.PushForce;
                    hit.m_skill = Skills.SkillType.Clubs;
                    hit.m_toolTier = (short)profile.ToolTier;
                    hit.m_dodgeable = true;
                    hit.m_blockable = true;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(player);

                    if (owner != null)
                        struck.Add(owner);

                    FormMelee.LogHit(FormLabel, target, damage.GetTotalDamage());
                    target.Damage(hit);
                    profile.Shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, default(ZDOID));
                    hits++;
                }
            }
            return hits;
        }
    }
}
