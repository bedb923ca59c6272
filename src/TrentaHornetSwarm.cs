/*
 * Builds a bee swarm GameObject with copied fly particles and a looping buzz sound, and each frame
 * either chases and stings a hostile Character or circles its anchor. Spawn and SpawnAtAnchor both
 * go through Build, then fill in owner, anchor and engageRadius before the first Update runs.
 * Targeting picks the nearest hostile collider around the anchor. Whether a character counts as
 * hostile depends on whether the swarm has an owner or must defer to the nearest Trenta player.
 * The swarm destroys itself once its anchor is gone or its owner dies.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RacesOfValheim
{
    // === BEE SWARMS ===
    // Two swarm kinds share one component:
    //   - HornetsNest: follows its owner and stings hostile creatures that come within the engage radius.
    //   - Grove bees: circle an anchor point until a wild monster comes within the given radius.

    /// <summary>A small swarm that stings hostile creatures near its owner or anchor.</summary>
    public class TrentaHornetSwarm : MonoBehaviour
    {
        // Set on the HornetsNest variant (null on grove bee swarms, which have no owner).
        private Player owner;
        // Follow/move target (the player or anchor point). The swarm itself is never parented.
        private Transform anchor;
        /// <summary>
        /// Search radius around the anchor. A held target is dropped only past 1.5 times this, so a
        /// radius of 10 keeps a victim until it is 15 m away. It also bounds which Trenta players
        /// NearestTrenta considers.
        /// </summary>
        private float engageRadius;
        private Character target;
        /// <summary>
        /// Seconds since the last sting. It is zeroed on each sting and while idle, so a fresh
        /// target waits a full interval before its first sting.
        /// </summary>
        private float tickTimer;
        /// <summary>
        /// Degrees, growing by 60 per second without wrapping; Cos and Sin keep it periodic anyway.
        /// </summary>
        private float orbitAngle;
        private AudioSource buzz;

        /// <summary>Creates the owner's personal hornet's nest.</summary>
        public static GameObject Spawn(Player player)
        {
            // Starts one metre above the player's feet. Setting owner is what makes this the nest
            // variant for IsHostile and Sting.
            GameObject go = Build("TrentaHornetsNest", player.transform.position + Vector3.up);
            TrentaHornetSwarm swarm = go.GetComponent<TrentaHornetSwarm>();
            swarm.owner = player;
            swarm.anchor = player.transform;
            swarm.engageRadius = TrentaConfig.HornetsNestEngageRadius;

            return go;
        }

        /// <summary>Creates a ring of ambient bees around a sacred-grove anchor.</summary>
        public static GameObject SpawnAtAnchor(Transform anchorPoint, float radius)
        {
            // No owner is set, so grove bees rely on NearestTrenta for both hostility and damage
            // credit.
            GameObject go = Build("TrentaGroveBees", anchorPoint.position + Vector3.up);
            TrentaHornetSwarm swarm = go.GetComponent<TrentaHornetSwarm>();
            swarm.anchor = anchorPoint;
            swarm.engageRadius = radius;

            return go;
        }

        /// <summary>
        /// Every swarm must come through Build, because Update reads buzz without checking it for
        /// null.
        /// </summary>
        private static GameObject Build(string name, Vector3 position)
        {
            GameObject bees = new GameObject(name);
            bees.transform.position = position;
            TrentaHornetSwarm swarm = bees.AddComponent<TrentaHornetSwarm>();
            BuildFliesVfx(bees.transform);
            swarm.buzz = BuildBuzzAudio(bees.transform);

            return bees;
        }

        /// <summary>Point the swarm flies toward / orbits around - the player for the nest, the anchor for grove bees.</summary>
        private Vector3 AnchorPosition => anchor != null ? anchor.position : transform.position;

        private void Update()
        {
            // Unity reports a destroyed anchor as null here. Grove bees have no owner, so only the
            // anchor check applies to them.
            if (anchor == null || (owner != null && owner.IsDead()))
            {
                Destroy(gameObject);
                return;
            }

            // Lose the target if it died or wandered off.
            if (target != null && (target.IsDead() || Vector3.Distance(target.transform.position, AnchorPosition) > engageRadius * 1.5f))
            {
                target = null;
            }

            if (target == null)
            {
                target = FindTarget();
            }

            if (target != null)
            {
                // Stream toward and sting the victim.
                Vector3 attackPoint = target.transform.position + (Vector3.up * TrentaConfig.HornetsNestAttackHeight);
                // MoveTowards caps each step and never overshoots. At a speed of 5 and 60 fps, the
                // swarm moves about 0.083 m per frame.
                transform.position = Vector3.MoveTowards(transform.position, attackPoint, TrentaConfig.HornetsNestFollowSpeed * Time.deltaTime);
                if (!buzz.isPlaying)
                {
                    buzz.Play();
                }

                tickTimer += Time.deltaTime;
                // Any time beyond the interval is discarded by the reset, so stings never come
                // faster than one per interval.
                if (tickTimer >= TrentaConfig.HornetsNestTickInterval)
                {
                    tickTimer = 0f;
                    Sting(target);
                }
            }
            else
            {
                // Idle: circle around the anchor.
                if (buzz.isPlaying)
                {
                    buzz.Stop();
                }

                tickTimer = 0f;
                orbitAngle += Time.deltaTime * 60f;
                // At 90 degrees the offset is (0, 0.3, 1) times the orbit radius. The 0.3 lifts
                // the ring above the extra metre added on the next line.
                Vector3 orbit = new Vector3(Mathf.Cos(orbitAngle * Mathf.Deg2Rad), 0.3f, Mathf.Sin(orbitAngle * Mathf.Deg2Rad)) * TrentaConfig.HornetsNestOrbitRadius;
                Vector3 desired = AnchorPosition + Vector3.up + orbit;
                transform.position = Vector3.MoveTowards(transform.position, desired, TrentaConfig.HornetsNestFollowSpeed * Time.deltaTime);
            }
        }

        /// <summary>
        /// Distances are measured from the anchor, not from the swarm, so the bees pick the victim
        /// nearest the player or grove. Several colliders on one character just get compared again.
        /// </summary>
        private Character FindTarget()
        {
            Character best = null;
            float bestDistance = float.MaxValue;
            Vector3 center = AnchorPosition;

            foreach (Collider hit in Physics.OverlapSphere(center, engageRadius))
            {
                if (hit == null)
                {
                    continue;
                }

                // Searching in parents lets a hit on a child collider resolve to its Character.
                Character character = hit.GetComponentInParent<Character>();
                if (character == null || character == owner || !IsHostile(character))
                {
                    continue;
                }

                float distance = Vector3.Distance(character.transform.position, center);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = character;
                }
            }

            return best;
        }

        private bool IsHostile(Character character)
        {
            if (character == null || character.IsDead())
            {
                return false;
            }

            // Players and tamed creatures are never targets for either swarm kind.
            if (character.IsPlayer() || character.IsTamed())
            {
                return false;
            }

            if (owner != null)
            {
                // The nest defers to the game's faction check against its owner.
                return BaseAI.IsEnemy(owner, character);
            }

            // Ownerless grove bees: only wild monsters count, and only those hostile to the
            // nearest nearby Trenta if there is one.
            if (character.GetComponent<MonsterAI>() == null)
            {
                return false;
            }

            Player nearestTrenta = NearestTrenta();
            // With no Trenta player in range, any wild monster counts as hostile.
            return nearestTrenta == null || BaseAI.IsEnemy(nearestTrenta, character);
        }

        /// <summary>
        /// Returns the closest living Trenta player within engageRadius of the anchor, or null if
        /// there is none.
        /// </summary>
        private Player NearestTrenta()
        {
            Player best = null;
            float bestDistance = float.MaxValue;
            Vector3 center = AnchorPosition;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || !TrentaVisuals.IsTrentaPlayer(player))
                {
                    continue;
                }

                float distance = Vector3.Distance(player.transform.position, center);
                if (distance <= engageRadius && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = player;
                }
            }

            return best;
        }

        /// <summary>
        /// Each tick lands two hits of DamagePerTick each. A value of 5 gives 5 poison plus 5
        /// pierce.
        /// </summary>
        private void Sting(Character victim)
        {
            // When there is neither an owner nor a nearby Trenta, the hits go out with no attacker
            // set.
            Character credited = owner != null ? owner : NearestTrenta();

            HitData poison = new HitData();
            poison.m_damage.m_poison = TrentaConfig.HornetsNestDamagePerTick;
            if (credited != null)
            {
                poison.SetAttacker(credited);
            }
            poison.m_point = victim.GetCenterPoint();
            poison.m_dir = Vector3.zero;
            victim.Damage(poison);

            // Plus direct pierce damage of the same amount.
            HitData sting = new HitData();
            sting.m_damage.m_pierce = TrentaConfig.HornetsNestDamagePerTick;
            if (credited != null)
            {
                sting.SetAttacker(credited);
            }
            sting.m_point = victim.GetCenterPoint();
            sting.m_dir = Vector3.down;
            victim.Damage(sting);
        }

        // === FLIES LOOP VFX ===
        private static void BuildFliesVfx(Transform parent)
        {
            // Copies the looping fly particles of the "Draugr" prefab.
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>("Draugr");
            // Without the source prefab the swarm still works, just without particles.
            if (source == null)
            {
                Logger.LogWarning("[Trenta] Hornet's Nest: could not find VFX source prefab 'Draugr'.");
                return;
            }

            foreach (ParticleSystem ps in source.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Keeps only looping systems whose name contains "flies", in any letter case.
                if (!ps.main.loop || !ps.gameObject.name.ToLower().Contains("flies"))
                {
                    continue;
                }

                // The copy is parented to the swarm and its local position zeroed, so the
                // particles follow the swarm's centre.
                GameObject copy = Object.Instantiate(ps.gameObject, parent);
                copy.name = ps.gameObject.name;
                // The search includes inactive children, so copies are explicitly switched on.
                copy.SetActive(true);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = ps.transform.localRotation;
            }
        }

        // === BUZZING AUDIO (reuses the stock Beehive's bee-effect clip) ===
        private static AudioSource BuildBuzzAudio(Transform parent)
        {
            // The source sits on the swarm object itself. A spatialBlend of 1 makes the sound
            // fully 3D.
            AudioSource source = parent.gameObject.AddComponent<AudioSource>();
            source.loop = true;
            source.spatialBlend = 1f;
            source.volume = 0.6f;

            Beehive hive = TrentaConfig.FindVanillaBeehive();
            // Traverse reads the Beehive's private m_beeEffect field by name.
            GameObject beeEffect = hive != null ? Traverse.Create(hive).Field<GameObject>("m_beeEffect").Value : null;
            AudioSource buzzSource = beeEffect != null ? beeEffect.GetComponentInChildren<AudioSource>(true) : null;
            if (buzzSource != null && buzzSource.clip != null)
            {
                source.clip = buzzSource.clip;
            }
            else
            {
                // The source is still returned without a clip, so Update's Play calls stay silent.
                Logger.LogWarning("[Trenta] Hornet's Nest: could not find a buzzing AudioClip on the Beehive's bee effect.");
            }

            return source;
        }
    }
}
