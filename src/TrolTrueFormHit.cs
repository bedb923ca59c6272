/*
 * Performs the true-form troll's two strikes and returns how many hits they made. Slam finds a
 * ground point ahead of the player and plays the shared effects there. It then spawns the attack's
 * AoE, marked with TrolSlamAoe so the Aoe.OnHit patch grants adrenaline. If the prefab has no Aoe,
 * Slam falls back to a full-circle SphereHit, and it may also place a crater on terrain. Sweep
 * lifts a sphere ahead of the player and passes it to SphereHit with a forward arc. SphereHit
 * damages each destructible in that sphere at most once, after arc and line-of-sight checks.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace RacesOfValheim;

/// <summary>
/// True-form troll strikes: a ground slam and a forward sweep.
/// </summary>
internal static class TrolTrueFormHit
{
    /// <summary>
    /// Label passed to every FormMelee log call.
    /// </summary>
    private const string FormLabel = "Troll";

    /// <summary>Fallback when the shared attack spawns nothing: the troll ground-slam AoE.</summary>
    private const string SlamAoeFallback = "troll_groundslam_aoe";
    private const string CraterPrefab = "digg_v3";

    /// <summary>
    /// Layers that SphereHit's overlap collects: world geometry, pieces, characters, hitboxes and
    /// vehicles.
    /// </summary>
    private static readonly int Mask = LayerMask.GetMask(
        "Default",
        "static_solid",
        "Default_small",
        "piece",
        "piece_nonsolid",
        "terrain",
        "character",
        "character_net",
        "character_ghost",
        "hitbox",
        "character_noenv",
        "vehicle");

    /// <summary>
    /// The ground ray uses no character layers, so the slam centre lands on ground or pieces rather
    /// than on a creature.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask(
        "terrain",
        "Default",
        "static_solid",
        "piece");

    /// <summary>
    /// Ground slam ahead of the player: spawns the slam AoE (or falls back to a sphere hit)
    /// and may dig a crater into the terrain.
    /// </summary>
    public static int Slam(Player player, TrolTrueFormModel.Profile profile, float costumeScale)
    {
        // Example: Range 4, costumeScale 1.5 and reach 1 give a range of 6, so the centre sits 3
        // units ahead. The result is never below 2.
        float range = Mathf.Max(2f,
            profile.Range * costumeScale * TrolConfig.TrueFormAttackReach.Value);
        Vector3 center = player.transform.position + player.transform.forward * (range * 0.5f);
        bool onTerrain = false;
        // The ray starts 3 units above the centre and is 8 units long. It finds ground from 3
        // above to 5 below; if nothing is hit, the centre stays at the player's height and
        // onTerrain stays false.
        if (Physics.Raycast(center + Vector3.up * 3f, Vector3.down, out RaycastHit ground, 8f, GroundMask))
        {
            center = ground.point;
            // Only a collider with a Heightmap counts, so a slam on pieces or rocks never digs a
            // crater.
            onTerrain = ground.collider != null && ground.collider.GetComponent<Heightmap>() != null;
        }

        HitData.DamageTypes damage = TrolTrueFormModel.DamageFor(player, profile);
        // Chop and pickaxe are raised to at least the blunt value. For example, blunt 60, chop 10
        // and pickaxe 0 become 60, 60 and 60.
        damage.m_chop = Mathf.Max(damage.m_chop, damage.m_blunt);
        damage.m_pickaxe = Mathf.Max(damage.m_pickaxe, damage.m_blunt);
        HitData hit = new HitData
        {
            m_damage = damage,
            m_pushForce = profile.PushForce,
            m_skill = Skills.SkillType.Clubs,
            m_toolTier = (short)profile.ToolTier,
            m_dodgeable = true,
            m_blockable = true,
            m_hitType = HitData.HitType.PlayerHit,
        };
        hit.SetAttacker(player);

        // Both effects play at the ground point whether or not anything is hit.
        profile.Shared.m_triggerEffect.Create(center, player.transform.rotation);
        profile.Shared.m_hitTerrainEffect.Create(center, Quaternion.identity);

        GameObject aoePrefab = profile.Shared.m_attack.m_spawnOnTrigger;
        if (aoePrefab == null)
        {
            aoePrefab = PrefabManager.Cache.GetPrefab<GameObject>(SlamAoeFallback);
        }
        bool usedAoe = false;
        if (aoePrefab != null)
        {
            GameObject instance = UnityEngine.Object.Instantiate(aoePrefab, center, Quaternion.identity);
            Aoe aoe = instance.GetComponent<Aoe>();
            if (aoe != null)
            {
                // Honour the attack's own faction and friendly-fire flags rather than forcing
                // hits-friendly. Props stay on so heavy clubbing still breaks doors and rocks.
                aoe.m_useAttackSettings = true;
                aoe.m_hitFriendly = false;
                aoe.m_hitOwner = false;
                aoe.m_hitProps = true;
                // With range 6 the radius becomes at least 3.6; a prefab radius that is already
                // larger is kept.
                aoe.m_radius = Mathf.Max(aoe.m_radius, range * 0.6f);
                // Marks this AoE for the adrenaline count in Trol_SlamAoeAdrenaline_Patch.
                instance.AddComponent<TrolSlamAoe>();
                aoe.Setup(player, player.transform.forward, -1f, hit, null, null);
                usedAoe = true;
            }
            else
            {
                // A prefab without an Aoe is discarded, and the sphere fallback below runs
                // instead.
                UnityEngine.Object.Destroy(instance);
            }
        }
        if (!usedAoe)
        {
            // A half angle of 180 lets every direction pass the arc test. The sphere is lifted 1
            // unit and spans 0.7 of the range, with the raised chop and pickaxe values.
            SphereHit(player, center + Vector3.up, range * 0.7f, 180f, damage, profile);
        }

        // A crater needs the config switch, a terrain hit, and a passing PrivateArea.CheckAccess
        // at the centre.
        if (TrolConfig.TrueFormSlamCrater.Value && onTerrain && PrivateArea.CheckAccess(center, 0f, false))
        {
            GameObject crater = PrefabManager.Cache.GetPrefab<GameObject>(CraterPrefab);
            if (crater != null)
            {
                UnityEngine.Object.Instantiate(crater, center, Quaternion.identity);
            }
        }

        Jotunn.Logger.LogInfo($"[Trol] Ground slam: aoe '{aoePrefab?.name ?? "none"}' spawned={usedAoe}, " +
            $"range {range:0.0}, onTerrain={onTerrain}.");
        // Always returns 1, however many targets the AoE or sphere actually hit.
        return 1;
    }

    /// <summary>
    /// The light sweep: a forward arc in front of the model.
    /// </summary>
    public static int Sweep(Player player, TrolTrueFormModel.Profile profile, float costumeScale)
    {
        Vector3 position = player.transform.position;
        Vector3 forward = player.transform.forward;
        float range = Mathf.Max(2f, profile.Range * costumeScale * TrolConfig.TrueFormAttackReach.Value);
        // The sphere is lifted by the larger of 1 and the scaled profile height. Example: range 4
        // puts the centre 2.2 ahead with a radius of 3.15.
        Vector3 center = position + forward * (range * 0.55f) + Vector3.up * Mathf.Max(1f, profile.Height * costumeScale);
        float radius = range * 0.6f + 0.75f;
        // Example: Angle 90 gives 75, because 75 is the floor, while Angle 200 gives 100.
        float halfAngle = Mathf.Max(75f, profile.Angle * 0.5f);
        return SphereHit(player, center, radius, halfAngle, TrolTrueFormModel.DamageFor(player, profile), profile);
    }

    /// <summary>
    /// Hits every destructible in the sphere that lies within <paramref name="halfAngle"/> of
    /// <paramref name="player"/>'s front and can be reached from eye level, each object once.
    /// </summary>
    private static int SphereHit(Player player, Vector3 center, float radius, float halfAngle,
        HitData.DamageTypes damage, TrolTrueFormModel.Profile profile)
    {
        Vector3 position = player.transform.position;
        Vector3 forward = player.transform.forward;
        Collider[] colliders = Physics.OverlapSphere(center, radius, Mask);
        FormMelee.LogSwing(FormLabel, colliders.Length);

        HashSet<GameObject> hitObjects = new HashSet<GameObject>();
        int hitCount = 0;
        foreach (Collider collider in colliders)
        {
            // The player's own colliders are skipped whether they belong to it directly or through
            // its rigidbody. The Character check below catches colliders on child objects.
            if (collider.gameObject == player.gameObject
                || (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == player.gameObject))
            {
                continue;
            }
            IDestructible destructible = collider.GetComponentInParent<IDestructible>();
            if (destructible == null)
            {
                continue;
            }
            if (destructible is Character character && character == player)
            {
                continue;
            }
            // Deduping by GameObject means a creature with several colliders is hit only once. A
            // destructible that is not a MonoBehaviour has no key and is not deduped.
            GameObject hitObject = (destructible as MonoBehaviour)?.gameObject;
            if (hitObject != null && hitObjects.Contains(hitObject))
            {
                continue;
            }

            Vector3 targetPoint = collider.bounds.center;
            Vector3 toTarget = targetPoint - position;
            // The angle is measured flat from the player's feet, not from the sphere centre. A
            // target directly above or below the player counts as 0 degrees and passes.
            toTarget.y = 0f;
            float angle = toTarget.sqrMagnitude > 0.0001f ? Vector3.Angle(forward, toTarget) : 0f;
            if (angle > halfAngle)
            {
                FormMelee.LogMiss(FormLabel, collider, $"outside the swing arc ({angle:0} deg)");
                continue;
            }
            // The obstruction name is used only in the miss log.
            if (!FormMelee.CanReach(player.GetEyePoint(), center, collider, destructible, out string obstruction))
            {
                FormMelee.LogMiss(FormLabel, collider, $"no clear line, blocked by '{obstruction}'");
                continue;
            }

            HitData hit = new HitData
            {
                m_damage = damage,
                m_point = targetPoint,
                m_dir = (targetPoint - position).normalized,
                m_pushForce = profile.PushForce,
                m_skill = Skills.SkillType.Clubs,
                m_toolTier = (short)profile.ToolTier,
                m_dodgeable = true,
                m_blockable = true,
                m_hitType = HitData.HitType.PlayerHit,
            };
            hit.SetAttacker(player);
            if (hitObject != null)
            {
                hitObjects.Add(hitObject);
            }
            FormMelee.LogHit(FormLabel, destructible, damage.GetTotalDamage());
            destructible.Damage(hit);
            // A ground slam never shows a crosshair; count the connection directly.
            FormMelee.GrantAdrenaline(destructible);
            profile.Shared.m_hitEffect.Create(targetPoint, Quaternion.identity);
            hitCount++;
        }
        // This counts the damaged destructibles, and it is the value Sweep returns.
        return hitCount;
    }
}
