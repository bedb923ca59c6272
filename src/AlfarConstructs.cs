/*
 * Builds three guardian constructs and a lightning-sphere weapon by cloning existing monster and
 * item prefabs, then registers them with Jotunn. Register must run while the prefab cache holds
 * the source monsters, and it builds the sphere first because the Eldingvordr's weapon depends on
 * it. Each construct gets the player faction, adjusted health, config-driven ranges, new colours,
 * a shield equal to its health, a refund marker and RaisedThrall binding data. At runtime Spawn
 * places a registered prefab at a clear spot found by SpawnSpot and binds it to an anchor, and
 * CountAlive counts bound thralls by kind. A Harmony postfix on Character.OnDeath drops each
 * construct's refund metal.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RacesOfValheim;
using UnityEngine;

namespace RacesOfValheim
{
    public static class AlfarConstructs
    {
        public const string Neistvordr = "AlfarNeistvordr";
        public const string Steinvordr = "AlfarSteinvordr";
        public const string Eldingvordr = "AlfarEldingvordr";
        public const string SphereProjectile = "AlfarLightningSphere";
        public const string SphereWeapon = "AlfarSphereAttack";

        /// <summary>
        /// One construct recipe: a Health above zero replaces the source monster's health outright,
        /// otherwise HealthFactor scales it, and a Scale of 1 leaves the transform untouched.
        /// </summary>
        public class Kind
        {
            public string PrefabName;
            public string Display;
            public string Source;
            public float Health;
            public float HealthFactor;
            public float Scale;
        }

        /// <summary>
        /// Register walks this array in order; Neistvordr leaves HealthFactor at its default of
        /// zero, which is never read because its Health of 60 is above zero.
        /// </summary>
        public static readonly Kind[] Roster = new Kind[]
        {
            new Kind { PrefabName = Neistvordr,    Display = "$rov_creature_alfar_neistvordr_name",   Source = "Surtling",     Health = 60f,             Scale = 1.0f },
            new Kind { PrefabName = Steinvordr,    Display = "$rov_creature_alfar_steinvordr_name",   Source = "StoneGolem",   Health = 0f, HealthFactor = 1f,   Scale = 0.6f },
            new Kind { PrefabName = Eldingvordr,   Display = "$rov_creature_alfar_eldingvordr_name",  Source = "Abomination",  Health = 0f, HealthFactor = 0.5f, Scale = 0.4f }
        };

        /// <summary>
        /// Linear search where the first match wins; an unknown name, including null, returns null.
        /// </summary>
        public static Kind Find(string prefabName)
        {
            foreach (Kind kind in Roster)
            {
                if (kind.PrefabName == prefabName) return kind;
            }

            return null;
        }

        /// <summary>
        /// The sphere result is computed once before the loop; if it failed, the Eldingvordr is
        /// still registered but keeps its source weapons.
        /// </summary>
        public static void Register()
        {
            bool sphere = RegisterSphere();

            foreach (Kind kind in Roster)
            {
                if (kind.PrefabName == Eldingvordr && !sphere)
                {
                    Jotunn.Logger.LogWarning("[Alfar] No lightning sphere: the Eldingvordr keeps the Abomination's melee.");
                }

                RegisterOne(kind, sphere);
            }
        }

        /// <summary>
        /// A missing source monster or a failed clone skips this kind entirely, so every later step
        /// can assume the prefab exists.
        /// </summary>
        private static void RegisterOne(Kind kind, bool sphere)
        {
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(kind.Source);
            if (source == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] No '" + kind.Source + "' to build " + kind.Display + " from.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(kind.PrefabName, source);
            if (prefab == null) return;

            Character character = prefab.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = kind.Display;
                character.m_faction = Character.Faction.Players;
                // Worked example: Neistvordr gets a flat 60, Steinvordr keeps the StoneGolem's
                // health (factor 1), and Eldingvordr gets half the Abomination's.
                if (kind.Health > 0f)
                {
                    character.m_health = kind.Health;
                }
                else
                {
                    character.m_health = character.m_health * kind.HealthFactor;
                }
                character.m_regenAllHPTime = 0f;
            }

            // Approximately avoids touching Neistvordr's scale of 1.0; the other two shrink to 0.6
            // and 0.4, and the network view is flagged to sync that initial scale.
            if (!Mathf.Approximately(kind.Scale, 1f))
            {
                prefab.transform.localScale = Vector3.one * kind.Scale;
                ZNetView view = prefab.GetComponent<ZNetView>();
                if (view != null) view.m_syncInitialScale = true;
            }

            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                // The wander range comes from config, as do the alert range and chase distance
                // below.
                ai.m_randomMoveRange = AlfarNexusConfig.ConstructLeash.Value;
            }

            MonsterAI monster = prefab.GetComponent<MonsterAI>();
            if (monster != null)
            {
                // Stops the construct from targeting player-built objects, and caps chasing at the
                // alert range so it does not stray farther than it can notice.
                monster.m_attackPlayerObjects = false;
                monster.m_alertRange = AlfarNexusConfig.ConstructAlertRange.Value;
                monster.m_maxChaseDistance = AlfarNexusConfig.ConstructAlertRange.Value;
            }

            // Includes inactive children, so none of the source monster's loot components survive;
            // the metal refund below takes the place of loot.
            foreach (CharacterDrop drop in prefab.GetComponentsInChildren<CharacterDrop>(true))
            {
                if (drop != null) UnityEngine.Object.DestroyImmediate(drop);
            }

            if (kind.PrefabName == Eldingvordr && sphere)
            {
                GiveSphereWeapon(prefab);
            }

            // Neistvordr swaps to blue flames instead of a tint; the other two get the same
            // copper-orange tint.
            if (kind.PrefabName == Neistvordr)
            {
                BlueFlames(prefab);
            }
            else
            {
                Tint(prefab, new Color(0.85f, 0.52f, 0.2f, 1f));
            }
            prefab.AddComponent<AlfarMark>().Role = "construct";
            AlfarRefund refund = prefab.AddComponent<AlfarRefund>();
            // Metal per kind: Neistvordr refunds Bronze, Eldingvordr Iron, and anything else (here
            // Steinvordr) BlackMetal, each amount read from its own config entry.
            refund.Item = kind.PrefabName == Neistvordr ? "Bronze" : kind.PrefabName == Eldingvordr ? "Iron" : "BlackMetal";
            refund.Amount = kind.PrefabName == Neistvordr ? AlfarNexusConfig.NeistMetal.Value
                : kind.PrefabName == Eldingvordr ? AlfarNexusConfig.EldingMetal.Value
                : AlfarNexusConfig.SteinMetal.Value;
            AlfarCreatureShield shield = prefab.AddComponent<AlfarCreatureShield>();
            // The shield starts full and matches health after the health change above; with no
            // Character it is zero.
            shield.MaxShield = character != null ? character.m_health : 0f;
            shield.Shield = shield.MaxShield;

            // m_kind stores the roster name, and the home check range reuses the nexus radius from
            // config.
            RaisedThrall thrall = prefab.AddComponent<RaisedThrall>();
            thrall.m_kind = kind.PrefabName;
            thrall.m_commandingRace = "Alfar";
            thrall.m_maxFollowers = -1;
            thrall.m_witherSeconds = AlfarNexusConfig.WitherSeconds.Value;
            thrall.m_homeCheckRange = AlfarNexusConfig.NexusRadius.Value;
            thrall.m_refusalMessage = "$rov_msg_thrall_refusal_alfar";

            // Added only after every change so the registered prefab carries them all.
            PrefabManager.Instance.AddPrefab(prefab);
            Jotunn.Logger.LogInfo("[Alfar] Registered '" + kind.PrefabName + "' from '" + kind.Source + "'.");
        }

        /// <summary>
        /// Two stages, each returning false on failure: a cloned ice-staff projectile, then a
        /// weapon cloned from the Surtling's first default item. If the weapon stage fails, the
        /// projectile stays registered but the method still reports false.
        /// </summary>
        private static bool RegisterSphere()
        {
            GameObject bolt = PrefabManager.Cache.GetPrefab<GameObject>("DvergerStaffIce_projectile");
            if (bolt == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] DvergerStaffIce_projectile not found: no lightning sphere.");
                return false;
            }

            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(SphereProjectile, bolt);
            if (projectile == null) return false;

            Projectile p = projectile.GetComponent<Projectile>();
            if (p == null) return false;

            // Zero gravity keeps the sphere on a straight path for up to 4 seconds with a 3 m area
            // hit that skips friendly targets, the owner and building damage; the cloned status
            // effect is cleared.
            p.m_gravity = 0f;
            p.m_ttl = 4f;
            p.m_aoe = 3f;
            p.m_aoeSkipWearNTear = true;
            p.m_hitFriendly = false;
            p.m_noDamageFriendly = true;
            p.m_hitOwner = false;
            p.m_statusEffect = "";
            Tint(projectile, new Color(0.55f, 0.85f, 1f, 1f));
            PrefabManager.Instance.AddPrefab(projectile);

            GameObject surtling = PrefabManager.Cache.GetPrefab<GameObject>("Surtling");
            Humanoid monster = surtling != null ? surtling.GetComponent<Humanoid>() : null;
            // Only index 0 of the Surtling's default items is used as the template.
            GameObject fireball = monster != null && monster.m_defaultItems != null && monster.m_defaultItems.Length > 0
                ? monster.m_defaultItems[0] : null;
            if (fireball == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] The Surtling's fireball weapon was not found: no sphere weapon.");
                return false;
            }

            GameObject item = PrefabManager.Instance.CreateClonedPrefab(SphereWeapon, fireball);
            if (item == null) return false;

            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$rov_item_alfar_sphere_name";
            shared.m_aiAttackInterval = AlfarNexusConfig.SphereIntervalSeconds.Value;
            shared.m_aiAttackRange = AlfarNexusConfig.SphereRange.Value;
            // The weapon is not used below 4 m, with interval and maximum range from config.
            shared.m_aiAttackRangeMin = 4f;
            // A fresh DamageTypes replaces every cloned damage value, so lightning is the only
            // damage dealt.
            HitData.DamageTypes damages = new HitData.DamageTypes();
            damages.m_lightning = AlfarNexusConfig.SphereDamage.Value;
            shared.m_damages = damages;

            // If the attack is null, the weapon keeps whatever projectile the fireball had.
            if (shared.m_attack != null)
            {
                shared.m_attack.m_attackProjectile = projectile;
                shared.m_attack.m_attackOriginJoint = "r.hand";
            }

            ItemManager.Instance.AddItem(new CustomItem(item, false));
            return true;
        }

        /// <summary>
        /// Finds the weapon by name, so RegisterSphere must already have added it; if either piece
        /// is missing the monster keeps its equipment.
        /// </summary>
        private static void GiveSphereWeapon(GameObject prefab)
        {
            Humanoid monster = prefab.GetComponent<Humanoid>();
            GameObject item = PrefabManager.Instance.GetPrefab(SphereWeapon);
            if (monster == null || item == null) return;

            // Emptying every random equipment list makes the sphere the construct's only weapon.
            monster.m_defaultItems = new GameObject[] { item };
            monster.m_randomWeapon = new GameObject[0];
            monster.m_randomArmor = new GameObject[0];
            monster.m_randomShield = new GameObject[0];
            monster.m_randomSets = new Humanoid.ItemSet[0];
        }

        /// <summary>
        /// Recolours mesh materials and lights; particle, trail and line renderers are skipped so
        /// effects keep their colours.
        /// </summary>
        public static void Tint(GameObject prefab, Color color)
        {
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer is ParticleSystemRenderer) continue;
                if (renderer is TrailRenderer) continue;
                if (renderer is LineRenderer) continue;
                // Unity's materials getter hands back copies, so the edited array is assigned back
                // to the renderer afterwards.
                Material[] materials = renderer.materials;
                foreach (Material material in materials)
                {
                    if (material == null) continue;
                    if (material.HasProperty("_Color")) material.color = color;
                    if (material.HasProperty("_EmissionColor"))
                    {
                        // Emission is 8% of the colour, e.g. orange (0.85, 0.52, 0.2) gives about
                        // (0.068, 0.042, 0.016), a faint glow.
                        material.SetColor("_EmissionColor", color * 0.08f);
                        material.EnableKeyword("_EMISSION");
                    }
                }
                renderer.materials = materials;
            }

            Light[] lights = prefab.GetComponentsInChildren<Light>(true);
            foreach (Light lamp in lights)
            {
                // Lights take the full colour, not the reduced emission value.
                lamp.color = color;
            }
        }

        /// <summary>
        /// Switches flame children by exact name: the blue variant turns on and the other variants
        /// turn off; names not present change nothing.
        /// </summary>
        private static void BlueFlames(GameObject prefab)
        {
            Transform[] all = prefab.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all)
            {
                if (t.name == "flames_world_BLUE")
                {
                    t.gameObject.SetActive(true);
                }
                else if (t.name == "flames" || t.name == "flames_world" || t.name == "flames_world_Purple")
                {
                    t.gameObject.SetActive(false);
                }
            }

            Color color = new Color(0.25f, 0.55f, 1f, 1f);
            foreach (Light lamp in prefab.GetComponentsInChildren<Light>(true))
            {
                lamp.color = color;
            }

            foreach (Renderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Material[] materials = renderer.materials;
                foreach (Material material in materials)
                {
                    if (material != null && material.HasProperty("_EmissionColor"))
                    {
                        // Multiplying by 30 gives an emission of (7.5, 16.5, 30), far brighter
                        // than the 8% used by Tint.
                        material.SetColor("_EmissionColor", new Color(0.25f, 0.55f, 1f, 1f) * 30f);
                    }
                }
                renderer.materials = materials;
            }
        }

        /// <summary>
        /// Amount is zeroed after payout, so a second death call on the same object drops nothing.
        /// </summary>
        public class AlfarRefund : MonoBehaviour
        {
            public int Amount;
            public string Item = "";
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        public static class Alfar_Refund_Patch
        {
            /// <summary>
            /// Runs after every character death and returns early for anything without a refund, a
            /// positive amount or a loaded ObjectDB.
            /// </summary>
            public static void Postfix(Character __instance)
            {
                AlfarRefund refund = __instance != null ? __instance.GetComponent<AlfarRefund>() : null;
                if (refund == null || refund.Amount <= 0 || ObjectDB.instance == null) return;

                GameObject prefab = ObjectDB.instance.GetItemPrefab(refund.Item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null) return;

                int left = refund.Amount;
                // Max guards against a stack size of zero; with Amount 75 and a stack size of 50
                // the loop drops 50 then 25.
                int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                Vector3 at = __instance.transform.position + Vector3.up * 0.5f;
                while (left > 0)
                {
                    int stack = Mathf.Min(left, maxStack);
                    // Each stack gets its own cloned item data pointing at the source prefab.
                    ItemDrop.ItemData data = drop.m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    // Each stack lands within 0.3 m of a point half a metre above the body, so
                    // stacks do not sit exactly on top of one another.
                    ItemDrop.DropItem(data, stack, at + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
                    left -= stack;
                }
                refund.Amount = 0;
            }
        }

        /// <summary>
        /// Counts thralls bound to the anchor whose Kind equals the given roster name; null entries
        /// are skipped.
        /// </summary>
        public static int CountAlive(Vector3 anchor, string prefabName)
        {
            int count = 0;
            IEnumerable<RaisedThrall> bound = RaisedThrall.BoundTo(anchor);
            foreach (RaisedThrall thrall in bound)
            {
                if (thrall != null && thrall.Kind == prefabName) count++;
            }

            return count;
        }

        /// <summary>
        /// Returns false if the scene has no such prefab or instantiation yields null; otherwise
        /// binds the new thrall to the anchor.
        /// </summary>
        public static bool Spawn(Vector3 anchor, string prefabName)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Alfar] No '" + prefabName + "' in ZNetScene: it cannot be built.");
                return false;
            }

            Vector3 spot = SpawnSpot(anchor);
            // The integer overload of Range gives a whole-degree yaw from 0 to 359.
            GameObject construct = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            RaisedThrall thrall = construct != null ? construct.GetComponent<RaisedThrall>() : null;
            if (thrall != null) thrall.Bind(anchor);
            return construct != null;
        }

        /// <summary>
        /// Tries 12 points 30 degrees apart on a 3.5 m ring from a random start angle, e.g. a start
        /// of 100 tries 100, 130 and so on up to 430.
        /// </summary>
        public static Vector3 SpawnSpot(Vector3 centre)
        {
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            float start = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < 12; i++)
            {
                float angle = (start + i * 30f) * Mathf.Deg2Rad;
                Vector3 spot = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3.5f;
                if (ZoneSystem.instance != null) spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                // A spot counts as clear when a 1 m sphere centred 1.5 m above the ground touches
                // nothing on the listed layers; the spot returned is lifted 0.3 m.
                if (!Physics.CheckSphere(spot + Vector3.up * 1.5f, 1f, mask)) return spot + Vector3.up * 0.3f;
            }

            // When all 12 points are blocked, the point 3.5 m along negative z is used without any
            // clearance check.
            Vector3 fallback = centre + new Vector3(0f, 0f, -3.5f);
            if (ZoneSystem.instance != null) fallback.y = ZoneSystem.instance.GetGroundHeight(fallback);
            return fallback + Vector3.up * 0.3f;
        }
    }
}
