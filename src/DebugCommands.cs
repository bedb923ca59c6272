/*
 * Console commands for debugging the mod. They reset the player's race, read, raise or reset the
 * boss progression state, dump a prefab's structure to the BepInEx log, and list prefab names that
 * match a substring. Each command is a Jotunn ConsoleCommand whose Run receives the typed
 * arguments and reports back through Console.instance and the log. The increase command shares
 * BossProgressionManager.DebugState with the rest of the mod, and -1 in that field means no debug
 * override is active. The two dump commands each keep their own copies of the DumpTransform and
 * GetPath helpers, so changing one copy does not change the other.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RacesOfValheim
{
    public class ResetRaceCommand : ConsoleCommand
    {
        public override string Name => "resetrace";
        public override string Help => "Resets the player's race and reopens the race selection menu for debugging";

        public override void Run(string[] args) 
        {
            // Nothing is reset outside a game, because ResetRace and the selection menu both need
            // a live local player.
            if (Player.m_localPlayer != null) 
            {
                RacesOfValheim.ResetRace();
                Console.instance.Print("Race has been reset. The selection menu should now appear.");
            } 
            else 
            {
                Console.instance.Print("You must be in-game to reset your race.");
            }
        }
    }

    public class CheckProgressionCommand : ConsoleCommand
    {
        public override string Name => "checkprogression";
        public override string Help => "Checks the current boss progression state (1-8)";

        public override void Run(string[] args) 
        {
            // The state is always printed to the console, but the on-screen message is only shown
            // when a local player exists, such as from the main menu console.
            int state = BossProgressionManager.GetCurrentProgressionState();
            Console.instance.Print($"Current World Boss Progression State: {state}");
            if (Player.m_localPlayer != null) 
            {
                // ModText.Get receives the state as a format argument for the localized text.
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_world_progression_state", state), 0, null);
            }
        }
    }

    public class IncreaseProgressionCommand : ConsoleCommand
    {
        public override string Name => "increaseprogression";
        public override string Help => "[DEBUG] Increases the current boss progression state by 1 (max 8)";

        public override void Run(string[] args) 
        {
            // -1 means no override yet, so the override is seeded from the real state first and
            // the first increase steps from it. For example, a real state of 3 gives DebugState 3,
            // then 4.
            if (BossProgressionManager.DebugState == -1) 
            {
                BossProgressionManager.DebugState = BossProgressionManager.GetCurrentProgressionState();
            }

            // The override stops growing at BossProgressionManager.MaxState. Past that, only the
            // console message is printed and nothing else changes.
            if (BossProgressionManager.DebugState < BossProgressionManager.MaxState) 
            {
                BossProgressionManager.DebugState++;
                Console.instance.Print($"[DEBUG] Progression state increased to: {BossProgressionManager.DebugState}");
                if (Player.m_localPlayer != null) 
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_progression_state", BossProgressionManager.DebugState), 0, null);
                    // Calls the player's SetupEquipment by name through Harmony's Traverse after
                    // the new state is stored, so equipment setup runs against the raised state.
                    HarmonyLib.Traverse.Create(Player.m_localPlayer).Method("SetupEquipment").GetValue();
                }
            } 
            else 
            {
                Console.instance.Print("[DEBUG] Progression state is already at maximum (8).");
            }
        }
    }

    public class DumpDvergerCommand : ConsoleCommand
    {
        public override string Name => "dumpdverger";
        public override string Help => "[DEBUG] Logs the Dverger prefab hierarchy, renderers and star colours";

        public override void Run(string[] args)
        {
            // The first argument picks the prefab and any further arguments are ignored; with no
            // arguments the prefab "Dverger" is used.
            string prefabName = (args != null && args.Length > 0) ? args[0] : "Dverger";
            // The prefab comes from Jotunn's prefab cache. When the name is unknown, the command
            // prints a message and logs nothing.
            GameObject dverger = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            if (dverger == null)
            {
                Console.instance.Print($"Prefab '{prefabName}' not found.");
                return;
            }

            Jotunn.Logger.LogInfo($"=== {prefabName} HIERARCHY ===");
            DumpTransform(dverger.transform, "");

            Jotunn.Logger.LogInfo($"=== {prefabName} RENDERERS ===");
            // Passing true includes renderers on inactive children, so disabled parts of the model
            // are listed too.
            foreach (Renderer renderer in dverger.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                // A skinned renderer holds its own shared mesh, while other renderers read it from
                // a MeshFilter on the same object. If neither exists the mesh stays null and the
                // submesh count is logged as 0.
                if (renderer is SkinnedMeshRenderer skinned)
                    mesh = skinned.sharedMesh;
                else
                {
                    MeshFilter mf = renderer.GetComponent<MeshFilter>();
                    if (mf != null) mesh = mf.sharedMesh;
                }

                Jotunn.Logger.LogInfo($"  {renderer.gameObject.name} ({renderer.GetType().Name}) " +
                    $"submeshes={(mesh != null ? mesh.subMeshCount : 0)} " +
                    $"path={GetPath(renderer.transform)}");

                Material[] mats = renderer.sharedMaterials;
                // Material slot i is paired with submesh i, so there is one log line per material.
                for (int i = 0; i < mats.Length; i++)
                {
                    int tris = 0;
                    // GetTriangles returns three indices per triangle, so 36 indices give 12
                    // triangles. Slots with no matching submesh report 0.
                    if (mesh != null && i < mesh.subMeshCount)
                        tris = mesh.GetTriangles(i).Length / 3;
                    Jotunn.Logger.LogInfo($"      submesh {i}: material='{(mats[i] != null ? mats[i].name : "null")}' triangles={tris}");
                }
            }

            // Only the first LevelEffects found, inactive children included, is dumped.
            LevelEffects le = dverger.GetComponentInChildren<LevelEffects>(true);
            if (le != null && le.m_levelSetups != null)
            {
                Jotunn.Logger.LogInfo($"=== {prefabName} LEVEL SETUPS (index 0 = 1 star) ===");
                for (int i = 0; i < le.m_levelSetups.Count; i++)
                {
                    var s = le.m_levelSetups[i];
                    // Null setups are skipped, but the printed index stays the list position, so
                    // gaps show up in the output.
                    if (s == null) continue;
                    Jotunn.Logger.LogInfo($"  [{i}] scale={s.m_scale} hue={s.m_hue} sat={s.m_saturation} val={s.m_value} " +
                        $"emissive={s.m_setEmissiveColor}:{s.m_emissiveColor}");
                }
            }
            else
            {
                Jotunn.Logger.LogInfo($"{prefabName} has no LevelEffects.");
            }

            Console.instance.Print($"Dumped '{prefabName}' to the BepInEx log.");
        }

        /// <summary>
        /// Logs a depth-first walk that writes each node before its children, adding two spaces of
        /// indent per level, and lists each node's component type names. Null entries from
        /// GetComponents are skipped.
        /// </summary>
        private static void DumpTransform(Transform t, string indent)
        {
            if (t == null) return;

            StringBuilder comps = new StringBuilder();
            foreach (Component c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                comps.Append(c.GetType().Name).Append(" ");
            }
            Jotunn.Logger.LogInfo($"{indent}{t.name} [{comps}]");

            for (int i = 0; i < t.childCount; i++)
                DumpTransform(t.GetChild(i), indent + "  ");
        }

        /// <summary>
        /// Builds the slash-separated path from the root down to t by prepending parent names. For
        /// example, Body under Visual under Dverger gives "Dverger/Visual/Body".
        /// </summary>
        private static string GetPath(Transform t)
        {
            string path = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }
    }

    /// <summary>
    /// Logs the GameObject hierarchy, Animator parameters and actual
    /// weapon/attack animation names for a boss prefab.
    /// </summary>
    public class DumpElderCommand : ConsoleCommand
    {
        public override string Name => "dumpelder";
        public override string Help => "[DEBUG] Logs The Elder's hierarchy, Animator parameters and real attack animation names";

        public override void Run(string[] args)
        {
            // With no argument the prefab "gd_king" is dumped.
            string prefabName = (args != null && args.Length > 0) ? args[0] : "gd_king";
            GameObject elder = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            if (elder == null)
            {
                Console.instance.Print($"Prefab '{prefabName}' not found.");
                return;
            }

            Jotunn.Logger.LogInfo($"=== {prefabName} HIERARCHY ===");
            DumpTransform(elder.transform, "");

            Jotunn.Logger.LogInfo($"=== {prefabName} ANIMATORS ===");
            // Records whether the loop ran at all, so a single fallback line can be logged when
            // the hierarchy has no Animator.
            bool hasAnimator = false;
            foreach (Animator anim in elder.GetComponentsInChildren<Animator>(true))
            {
                hasAnimator = true;
                Jotunn.Logger.LogInfo($"  Animator on '{GetPath(anim.transform)}' " +
                    $"controller='{(anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : "null")}'");
                // Without a controller there are no parameters or clips to read, so only the
                // header line is logged for that Animator.
                if (anim.runtimeAnimatorController == null) continue;

                foreach (AnimatorControllerParameter param in anim.parameters)
                    Jotunn.Logger.LogInfo($"      param: {param.name} ({param.type})");

                // Lists every clip the controller references, which are the real animation names
                // behind its state names.
                foreach (AnimationClip clip in anim.runtimeAnimatorController.animationClips)
                {
                    if (clip != null)
                        Jotunn.Logger.LogInfo($"      clip: {clip.name}");
                }
            }
            if (!hasAnimator)
                Jotunn.Logger.LogInfo("  (no Animator found anywhere in the hierarchy)");

            Jotunn.Logger.LogInfo($"=== {prefabName} ATTACKS (from Humanoid.m_defaultItems) ===");
            // Humanoid is only looked up on the root object, not in children.
            Humanoid humanoid = elder.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                // A prefab that is itself a weapon item has its own attacks dumped instead.
                if (elder.GetComponent<ItemDrop>() != null)
                {
                    Jotunn.Logger.LogInfo("  (no Humanoid - dumping the prefab's own ItemDrop instead)");
                    DumpWeaponAttacks(elder);
                }
                else
                {
                    Jotunn.Logger.LogInfo("  (no Humanoid component and no ItemDrop on the prefab root)");
                }
            }
            else
            {
                // The default items array is read through Traverse by field name rather than by
                // direct member access.
                GameObject[] defaultItems = Traverse.Create(humanoid).Field<GameObject[]>("m_defaultItems").Value;
                if (defaultItems == null || defaultItems.Length == 0)
                    Jotunn.Logger.LogInfo("  (m_defaultItems is empty)");
                else
                {
                    foreach (GameObject item in defaultItems)
                    {
                        if (item == null) continue;
                        DumpWeaponAttacks(item);
                    }
                }

                // The unarmed weapon is logged after the default items, and only when one is set.
                ItemDrop unarmed = Traverse.Create(humanoid).Field<ItemDrop>("m_unarmedWeapon").Value;
                if (unarmed != null)
                    DumpWeaponAttacks(unarmed.gameObject);
            }

            Console.instance.Print($"Dumped '{prefabName}' to the BepInEx log.");
        }

        /// <summary>
        /// Returns without logging unless the object has an ItemDrop with item data and shared
        /// data. Otherwise it logs one summary line and then the primary and secondary attacks.
        /// </summary>
        private static void DumpWeaponAttacks(GameObject itemPrefab)
        {
            ItemDrop weapon = itemPrefab.GetComponent<ItemDrop>();
            if (weapon == null || weapon.m_itemData == null || weapon.m_itemData.m_shared == null) return;

            ItemDrop.ItemData.SharedData shared = weapon.m_itemData.m_shared;
            Jotunn.Logger.LogInfo($"  weapon '{itemPrefab.name}' ({shared.m_name}): " +
                $"damages={DumpDamageTypes(shared.m_damages)} " +
                $"skill={shared.m_skillType}");

            DumpAttack("primary", shared.m_attack);
            DumpAttack("secondary", shared.m_secondaryAttack);
        }

        /// <summary>
        /// A null attack logs nothing. Otherwise it logs animation, hitbox and spawn lines, then
        /// six effect lists, then the projectile's damage if it has one.
        /// </summary>
        private static void DumpAttack(string label, Attack attack)
        {
            if (attack == null) return;
            Jotunn.Logger.LogInfo($"      {label}: animation='{attack.m_attackAnimation}' " +
                $"randomAnimations={attack.m_attackRandomAnimations} " +
                $"chainLevels={attack.m_attackChainLevels} damageMultiplier={attack.m_damageMultiplier} " +
                $"type={attack.m_attackType}");
            Jotunn.Logger.LogInfo($"          hitbox: range={attack.m_attackRange} angle={attack.m_attackAngle} " +
                $"height={attack.m_attackHeight} offset={attack.m_attackOffset} rayWidth={attack.m_attackRayWidth} " +
                $"originJoint='{attack.m_attackOriginJoint}' multiHit={attack.m_multiHit} " +
                $"hitThroughWalls={attack.m_hitThroughWalls} hitFriendly={attack.m_hitFriendly} " +
                $"hitTerrain={attack.m_hitTerrain} forceMultiplier={attack.m_forceMultiplier} " +
                $"recoilPushback={attack.m_recoilPushback}");
            Jotunn.Logger.LogInfo($"          spawnOnTrigger='{(attack.m_spawnOnTrigger != null ? attack.m_spawnOnTrigger.name : "none")}' " +
                $"spawnOnHit='{(attack.m_spawnOnHit != null ? attack.m_spawnOnHit.name : "none")}' " +
                $"projectile='{(attack.m_attackProjectile != null ? attack.m_attackProjectile.name : "none")}'");

            DumpEffectList("startEffect", attack.m_startEffect);
            DumpEffectList("trailStartEffect", attack.m_trailStartEffect);
            DumpEffectList("hitEffect", attack.m_hitEffect);
            DumpEffectList("hitTerrainEffect", attack.m_hitTerrainEffect);
            DumpEffectList("triggerEffect", attack.m_triggerEffect);
            DumpEffectList("burstEffect", attack.m_burstEffect);

            if (attack.m_attackProjectile != null)
            {
                // The Projectile component is searched on the projectile's root first, then in its
                // children, inactive ones included.
                Projectile proj = attack.m_attackProjectile.GetComponent<Projectile>();
                if (proj == null)
                    proj = attack.m_attackProjectile.GetComponentInChildren<Projectile>(true);
                if (proj != null)
                    Jotunn.Logger.LogInfo($"          projectile '{attack.m_attackProjectile.name}' damage={DumpDamageTypes(proj.m_damage)} aoe={proj.m_aoe}");
                else
                    Jotunn.Logger.LogInfo($"          projectile '{attack.m_attackProjectile.name}' has no Projectile component");
            }
        }

        /// <summary>
        /// An empty or missing list logs nothing. Entries without a prefab are skipped, and each
        /// remaining entry gets one line.
        /// </summary>
        private static void DumpEffectList(string label, EffectList effects)
        {
            if (effects == null || effects.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0) return;
            foreach (EffectList.EffectData data in effects.m_effectPrefabs)
            {
                if (data == null || data.m_prefab == null) continue;
                Jotunn.Logger.LogInfo($"          {label}: '{data.m_prefab.name}' attach={data.m_attach} " +
                    $"follow={data.m_follow} childTransform='{data.m_childTransform}'");
            }
        }

        /// <summary>
        /// Only these ten damage fields are formatted, so any other field of DamageTypes does not
        /// appear in the log.
        /// </summary>
        private static string DumpDamageTypes(HitData.DamageTypes d)
        {
            return $"blunt={d.m_blunt} slash={d.m_slash} pierce={d.m_pierce} chop={d.m_chop} pickaxe={d.m_pickaxe} " +
                $"fire={d.m_fire} frost={d.m_frost} lightning={d.m_lightning} poison={d.m_poison} spirit={d.m_spirit}";
        }

        private static void DumpTransform(Transform t, string indent)
        {
            if (t == null) return;

            StringBuilder comps = new StringBuilder();
            foreach (Component c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                comps.Append(c.GetType().Name).Append(" ");
            }
            Jotunn.Logger.LogInfo($"{indent}{t.name} [{comps}]");

            for (int i = 0; i < t.childCount; i++)
                DumpTransform(t.GetChild(i), indent + "  ");
        }

        private static string GetPath(Transform t)
        {
            string path = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }
    }

    public class ResetProgressionCommand : ConsoleCommand
    {
        public override string Name => "resetprogression";
        public override string Help => "[DEBUG] Resets the progression state to natural world state";

        public override void Run(string[] args) 
        {
            // ResetProgression fills the message itself, and this command only adds the prefix
            // before printing it.
            RacesOfValheim.ResetProgression(out string message);
            Console.instance.Print("[DEBUG] " + message);
        }
    }

    public class ListPrefabsCommand : ConsoleCommand
    {
        public override string Name => "listprefabs";
        public override string Help => "[DEBUG] Logs every ZNetScene prefab name containing the given substring (case-insensitive)";

        public override void Run(string[] args)
        {
            // Only the first argument is used as the filter, so a filter containing spaces cannot
            // be given.
            if (args == null || args.Length == 0)
            {
                Console.instance.Print("Usage: listprefabs <substring>");
                return;
            }

            // Prefab names come from the live ZNetScene, which does not exist before a world is
            // loaded.
            if (ZNetScene.instance == null)
            {
                Console.instance.Print("ZNetScene is not ready yet.");
                return;
            }

            string filter = args[0];
            List<string> matches = new List<string>();
            foreach (string prefabName in ZNetScene.instance.GetPrefabNames())
            {
                // This is a case-insensitive substring test, so the filter "dverg" matches a name
                // such as "Dverger".
                if (prefabName.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    matches.Add(prefabName);
            }
            // Sort the matches alphabetically and show every one of them.
            matches.Sort();

            // Every match is sent to both the console and the log, with the count first.
            Console.instance.Print($"[DEBUG] {matches.Count} prefab(s) containing '{filter}':");
            Jotunn.Logger.LogInfo($"[DEBUG] listprefabs '{filter}': {matches.Count} match(es)");
            foreach (string prefabName in matches)
            {
                Console.instance.Print($"  {prefabName}");
                Jotunn.Logger.LogInfo($"  {prefabName}");
            }
        }
    }
}
