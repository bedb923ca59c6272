/*
 * Implements the alfarprobe console command, which writes prefab data to the game log for
 * inspection. Run picks a mode from the arguments: a lightning table, a reverse lookup of who
 * references an item, or a dump of named prefabs. With no arguments it dumps the default prefab
 * list, then writes the table and two lookups. A prefab dump prints the transform tree with
 * materials, then the fields of selected component types read by reflection, then a humanoid's
 * weapons and attacks. Describe turns each field value into short text and drops null, zero, empty
 * and unreadable values, so the log shows only set data. The table and the lookups need a loaded
 * world, while a prefab dump can fall back to Jotunn's prefab cache.
 */
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Debug console command that writes live prefab data to the console and to BepInEx/LogOutput.log.
    ///   alfarprobe                  -> dumps the default target prefabs, the lightning table and who references Softtissue and Crystal
    ///   alfarprobe <Prefab ...>     -> dumps the listed prefabs
    ///   alfarprobe lightning        -> dumps the lightning-damage column of every creature
    ///   alfarprobe whodrops <item>  -> lists the prefabs whose components reference the item
    /// </summary>
    public class AlfarProbeCommand : ConsoleCommand
    {
        /// <summary>
        /// Prefab names dumped when the command runs without arguments.
        /// </summary>
        private static readonly string[] DefaultTargets = new[]
        {
            "Deathsquito", "Deathsquito_sting", "Surtling", "StoneGolem", "Abomination",
            "piece_Charred_Balista", "ancient_skull", "giant_skull",
            "eitrrefinery", "Beehive", "piece_beehive", "piece_sapcollector",
            "giant_skull_frac", "rock4_forest_frac",
            "giant_brain", "giant_brain_frac",
            "DvergerStaffFire_fireball_projectile", "DvergerStaffIce_projectile",
            "Pickable_Mushroom_Magecap", "Pickable_Mushroom_JotunPuffs", "sapling_magecap"
        };

        /// <summary>
        /// Matched against the exact runtime type name, so a subclass of a listed type is skipped
        /// unless its own name is listed too.
        /// </summary>
        private static readonly HashSet<string> Interesting = new HashSet<string>
        {
            "Character", "Humanoid", "MonsterAI", "BaseAI", "CharacterDrop", "Tameable",
            "Piece", "WearNTear", "Turret", "ZNetView", "Destructible", "MineRock5", "MineRock",
            "DropOnDestroyed", "Pickable", "Plant", "Beehive", "Smelter", "CookingStation", "Fermenter",
            "Container", "Projectile", "Aoe", "ItemDrop", "ZSyncAnimation", "CharacterAnimEvent"
        };

        // Types whose own private fields are dumped as well.
        private static readonly HashSet<string> WithPrivate = new HashSet<string>
        {
            "Humanoid", "MonsterAI", "BaseAI", "Character"
        };

        public override string Name => "alfarprobe";
        public override string Help =>
            "[DEBUG] alfarprobe [prefab|lightning] - logs the live prefab data the Alfar design needs (hierarchy, components, drops, attacks, " +
            "lightning resistances) to the BepInEx log.";

        public override void Run(string[] args)
        {
            // The mode word is compared in lower case and checked before whodrops, so 'alfarprobe
            // lightning' never dumps a prefab named lightning; any further words are ignored.
            if (args.Length != 0 && args[0].ToLower() == "lightning")
            {
                DumpLightningTable();
                Console.instance.Print("[AlfarProbe] lightning table written to the BepInEx log.");
                return;
            }

            // whodrops needs a second word; given alone, 'whodrops' falls through to the prefab
            // path and is looked up as a prefab name. Only args[1] is used, and later words are
            // ignored.
            if (args.Length > 1 && args[0].ToLower() == "whodrops")
            {
                WhoDrops(args[1]);
                Console.instance.Print($"[AlfarProbe] whodrops {args[1]} written to the BepInEx log.");
                return;
            }

            // Given arguments, every word is treated as a prefab name; for example 'alfarprobe
            // Surtling Beehive' dumps those two prefabs and skips the table and the lookups.
            var targets = args.Length > 0 ? args : DefaultTargets;
            foreach (var name in targets)
            {
                DumpPrefab(name);
            }

            if (args.Length == 0)
            {
                DumpLightningTable();
                WhoDrops("Softtissue");
                WhoDrops("Crystal");
            }

            // The count is the number of names requested, including ones that were not found.
            Console.instance.Print($"[AlfarProbe] done, {targets.Length} prefab(s). Read BepInEx/LogOutput.log.");
        }

        // --- Output ---------------------------------------------------------

        private static void Log(string line)
        {
            // Every line goes through the Jotunn logger with a common prefix, so all probe output
            // can be picked out of the BepInEx log.
            Jotunn.Logger.LogInfo($"[AlfarProbe] {line}");
        }

        // --- Lookup ---------------------------------------------------------

        private static GameObject Find(string name)
        {
            // ZNetScene exists only with a world loaded; without it, or when it lacks the name,
            // Jotunn's prefab cache is tried, so prefab dumps also work from the main menu.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab : PrefabManager.Cache.GetPrefab<GameObject>(name);
        }

        // --- Dump -----------------------------------------------------------

        private static void DumpPrefab(string name)
        {
            var prefab = Find(name);
            Log($"==================== {name} ====================");
            if (prefab == null)
            {
                Log("NOT FOUND by ZNetScene or the prefab cache. Check the spelling against the manifest, and note an _res/ prefab may not be registered at all (Alfar doc sec. 8.6).");
                return;
            }

            Log($"root '{prefab.name}' scale={prefab.transform.localScale}");
            // The whole tree is written first; the component sections that follow refer back to it
            // by path.
            DumpHierarchy(prefab.transform, "", 0);

            // Passing true includes inactive children, so components on disabled parts are dumped
            // as well; null entries are skipped.
            foreach (var component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (component == null)
                {
                    continue;
                }
                var typeName = component.GetType().Name;
                if (!Interesting.Contains(typeName))
                {
                    continue;
                }
                Log($"--- {typeName} on '{PathOf(component.transform, prefab.transform)}'");
                // Private fields are read only for types listed in WithPrivate.
                DumpFields(component, WithPrivate.Contains(typeName));
            }

            DumpDefaultItems(prefab);
        }

        private static void DumpHierarchy(Transform node, string indent, int depth)
        {
            // The root is depth 0, so ten levels (0 to 9) print; a node at depth 10 writes one
            // ellipsis line and its subtree is not walked.
            if (depth > 9)
            {
                Log($"{indent}... (deeper than 9 levels)");
                return;
            }

            var components = new List<string>();
            foreach (var component in node.GetComponents<Component>())
            {
                // Every node has a Transform, so it is left out of the component list.
                if (component == null || component is Transform)
                {
                    continue;
                }
                components.Add(component.GetType().Name);
            }

            // Default values are omitted to keep lines short; for example a child at (0,1,0) with
            // unit scale prints pos but no scale.
            var position = node.localPosition == Vector3.zero ? "" : $" pos={node.localPosition}";
            var scale = node.localScale == Vector3.one ? "" : $" scale={node.localScale}";
            Log($"{indent}{node.name}{(node.gameObject.activeSelf ? "" : " [INACTIVE]")}{position}{scale}{(components.Count > 0 ? "  <" + string.Join(", ", components) + ">" : "")}");

            var renderer = node.GetComponent<Renderer>();
            if (renderer != null)
            {
                // sharedMaterials reads the asset materials without creating per-renderer copies.
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null)
                    {
                        continue;
                    }
                    var shader = material.shader != null ? material.shader.name : "null";
                    // A material whose shader lacks the property prints '-' instead of a colour.
                    var color = material.HasProperty("_Color") ? material.GetColor("_Color").ToString() : "-";
                    var emission = material.HasProperty("_EmissionColor") ? material.GetColor("_EmissionColor").ToString() : "-";
                    Log($"{indent}    material '{material.name}' shader='{shader}' color={color} emission={emission}");
                }
            }

            foreach (Transform child in node)
            {
                // Each level down adds two spaces of indent.
                DumpHierarchy(child, indent + "  ", depth + 1);
            }
        }

        private static void DumpFields(object target, bool includePrivate)
        {
            var type = target.GetType();
            // Walks from the concrete type up through its base types and stops at MonoBehaviour or
            // Behaviour, so Unity's own members are left out. For MonsterAI this prints its own
            // fields, then a section headed 'inherited from BaseAI', and so on up the chain.
            for (var level = type; level != null && level != typeof(MonoBehaviour) && level != typeof(Behaviour); level = level.BaseType)
            {
                var isMine = level == type;
                // DeclaredOnly limits each level to the fields it declares itself, so an inherited
                // field appears once, under the type that declares it.
                var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                // Private fields come only from the concrete type; base levels show public fields
                // even when their own type is in WithPrivate.
                if (includePrivate && isMine)
                {
                    flags |= BindingFlags.NonPublic;
                }
                if (!isMine)
                {
                    Log($"    -- inherited from {level.Name}");
                }
                DumpLevel(target, level, flags);
            }
        }

        private static void DumpLevel(object target, Type type, BindingFlags flags)
        {
            foreach (var field in type.GetFields(flags))
            {
                if (field.FieldType == typeof(ZNetView) && field.IsPrivate)
                {
                    continue;
                }

                object value;
                try
                {
                    // A field whose read throws is skipped instead of ending the whole dump.
                    value = field.GetValue(target);
                }
                catch (Exception)
                {
                    continue;
                }

                var text = Describe(value, 0);
                // A null from Describe means there is nothing worth printing, so the field gets no
                // line.
                if (text != null)
                {
                    Log($"    {field.Name} = {text}");
                }
            }
        }

        /// <summary>
        /// Returns short text for a value, or null to mean it is omitted. depth counts nesting from
        /// the field: at depth 0 and 1 lists and objects are expanded, while at depth 2 any value
        /// that is not a leaf prints only its type name in parentheses.
        /// </summary>
        private static string Describe(object value, int depth)
        {
            if (value == null)
            {
                return null;
            }
            if (value is UnityEngine.Object unityObject)
            {
                // Unity overloads == so that a destroyed object compares equal to null; such
                // objects are omitted, and live ones print as name plus type.
                return unityObject == null ? null : $"'{unityObject.name}' ({unityObject.GetType().Name})";
            }
            if (value is string s)
            {
                return s.Length == 0 ? null : $"'{s}'";
            }

            var type = value.GetType();
            if (type.IsEnum)
            {
                return value.ToString();
            }
            if (type.IsPrimitive)
            {
                // false is still printed, unlike zero numbers, so flags stay visible.
                if (value is bool b)
                {
                    return b ? "true" : "false";
                }
                // A number is omitted only when its text is exactly "0"; for example 0 and 0f drop
                // out, while 0.5 prints.
                var number = value.ToString();
                return number == "0" ? null : number;
            }
            // These value types print whole through their own ToString instead of field by field.
            if (value is Vector2 || value is Vector3 || value is Color || value is Quaternion || value is Vector4)
            {
                return value.ToString();
            }
            if (depth >= 2)
            {
                return $"({type.Name})";
            }

            // Arrays and List<T> both implement IList. An empty list is omitted; otherwise the
            // full count is shown, but only the first 24 elements are described, and elements that
            // describe to null are dropped, so '[30] ...' can show fewer items than its count.
            if (value is IList list)
            {
                if (list.Count == 0)
                {
                    return null;
                }
                var parts = new List<string>();
                foreach (var element in list.Cast<object>().Take(24))
                {
                    var text = Describe(element, depth + 1);
                    if (text != null)
                    {
                        parts.Add(text);
                    }
                }
                return $"[{list.Count}] " + string.Join("; ", parts);
            }

            // Any other object: dump its own public fields.
            var nested = new List<string>();
            // Any other object, structs included, prints its public instance fields as
            // {name=value, ...}, each described one level deeper; if none survive, the whole value
            // is omitted.
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object inner;
                try
                {
                    inner = field.GetValue(value);
                }
                catch (Exception)
                {
                    continue;
                }
                var text = Describe(inner, depth + 1);
                if (text != null)
                {
                    nested.Add($"{field.Name}={text}");
                }
            }
            return nested.Count == 0 ? null : "{" + string.Join(", ", nested) + "}";
        }

        // --- Default items of a humanoid ------------------------------------

        private static void DumpDefaultItems(GameObject prefab)
        {
            // Only a Humanoid on the root object is read, not one on a child.
            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                return;
            }

            Log("--- DEFAULT ITEMS (Humanoid.m_defaultItems / m_randomWeapon / m_unarmedWeapon)");
            var items = new List<GameObject>();
            // Fields are read by name through reflection, so a field that is absent or has another
            // type yields null and adds nothing.
            AddAll(items, Read<GameObject[]>(humanoid, "m_defaultItems"));
            AddAll(items, Read<GameObject[]>(humanoid, "m_randomWeapon"));
            var unarmed = Read<ItemDrop>(humanoid, "m_unarmedWeapon");
            if (unarmed != null)
            {
                items.Add(unarmed.gameObject);
            }
            var randomSets = Read<IList>(humanoid, "m_randomSets");
            if (randomSets != null)
            {
                foreach (var set in randomSets)
                {
                    // Each random set's m_items is also read by name, so sets of any element type
                    // are handled the same way.
                    var inner = Read<GameObject[]>(set, "m_items");
                    AddAll(items, inner);
                }
            }

            if (items.Count == 0)
            {
                Log("    (none)");
                return;
            }

            // Distinct keeps a prefab that appears in several sources from printing more than
            // once.
            foreach (var entry in items.Distinct())
            {
                var item = entry.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                {
                    continue;
                }
                var shared = item.m_itemData.m_shared;
                Log($"    weapon '{entry.name}' ({shared.m_name}) damages={shared.m_damages}");
                LogAttack("primary", shared.m_attack);
                LogAttack("secondary", shared.m_secondaryAttack);
            }
        }

        private static void LogAttack(string label, Attack attack)
        {
            if (attack == null)
            {
                return;
            }
            // Describe at depth 0 prints the attack's public fields, expanding nested values one
            // level further.
            Log($"      {label}: {Describe(attack, 0)}");
        }

        private static T Read<T>(object target, string field) where T : class
        {
            // Searches public and private instance fields of the runtime type; a missing field, or
            // a value that is not a T, returns null.
            var info = target.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return info == null ? null : info.GetValue(target) as T;
        }

        private static void AddAll(List<GameObject> into, GameObject[] source)
        {
            if (source == null)
            {
                return;
            }
            foreach (var item in source)
            {
                if (item != null)
                {
                    into.Add(item);
                }
            }
        }

        /// <summary>
        /// For example, a component on child 'Head' under 'Base' under root 'P' gives
        /// 'P/Base/Head', and one on the root itself gives 'P'.
        /// </summary>
        private static string PathOf(Transform node, Transform root)
        {
            if (node == root)
            {
                return node.name;
            }
            var names = new List<string>();
            // Names are collected from the node upward, stopping before the root, and then
            // reversed into top-down order.
            for (var current = node; current != null && current != root; current = current.parent)
            {
                names.Add(current.name);
            }
            names.Reverse();
            return $"{root.name}/" + string.Join("/", names);
        }

        // --- Whole-manifest reverse lookup -----------------------------------

        /// <summary>
        /// Logs every prefab in the loaded world whose components reference the given item by name.
        /// </summary>
        private static void WhoDrops(string itemName)
        {
            Log($"==================== WHO REFERENCES '{itemName}' ====================");
            // The search walks ZNetScene's prefab list, so it needs a loaded world.
            if (ZNetScene.instance == null)
            {
                Log("ZNetScene is not up: load a world and run it again.");
                return;
            }

            var found = 0;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                // The item's own prefab is skipped, so the item does not count as referencing
                // itself.
                if (prefab == null || prefab.name == itemName)
                {
                    continue;
                }
                foreach (var component in prefab.GetComponentsInChildren<Component>(true))
                {
                    // ItemDrop components are skipped, so item prefabs can match only through
                    // their other components.
                    if (component == null || component is Transform || component is ItemDrop)
                    {
                        continue;
                    }
                    // Counts per component, so one prefab can add several to the total.
                    if (References(component, itemName, 0))
                    {
                        Log($"{prefab.name}  ::  {component.GetType().Name} on '{component.name}'");
                        found++;
                    }
                }
            }
            Log($"{found} reference(s) to '{itemName}'.");
        }

        /// <summary>
        /// Searches the public instance fields of value for a Unity object whose name equals
        /// itemName, matching by name rather than by identity. The component is depth 0, and past
        /// depth 3 the search returns false.
        /// </summary>
        private static bool References(object value, string itemName, int depth)
        {
            if (value == null || depth > 3)
            {
                return false;
            }

            foreach (var field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object inner;
                try
                {
                    inner = field.GetValue(value);
                }
                catch (Exception)
                {
                    continue;
                }
                if (inner == null)
                {
                    continue;
                }

                // Unity object fields are compared by name and never descended into, so references
                // held inside another prefab do not count.
                if (inner is UnityEngine.Object unity)
                {
                    if (unity != null && unity.name == itemName)
                    {
                        return true;
                    }
                    continue;
                }

                var innerType = inner.GetType();
                // Primitives, enums and strings cannot hold an object reference, so they are
                // passed over.
                if (innerType.IsPrimitive || innerType.IsEnum || inner is string)
                {
                    continue;
                }

                // A list element that is a Unity object is compared by name; any other
                // non-primitive element is searched one level deeper. Any match returns true at
                // once.
                if (inner is IList list)
                {
                    foreach (var element in list)
                    {
                        if (element is UnityEngine.Object eu)
                        {
                            if (eu != null && eu.name == itemName)
                            {
                                return true;
                            }
                        }
                        else if (element != null && !element.GetType().IsPrimitive && References(element, itemName, depth + 1))
                        {
                            return true;
                        }
                    }
                }
                // Only concrete classes outside any namespace are followed.
                else if (!innerType.IsAbstract && innerType.Namespace == null)
                {
                    // This excludes types in a namespace, such as Vector3 in UnityEngine and
                    // System types.
                    if (References(inner, itemName, depth + 1))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // --- Lightning table ------------------------------------------------

        /// <summary>
        /// Logs faction, health, boss flag and the lightning, fire and spirit modifiers of every
        /// creature prefab in the loaded world, sorted by name.
        /// </summary>
        private static void DumpLightningTable()
        {
            Log("==================== LIGHTNING TABLE ====================");
            // The table walks ZNetScene's prefab list, which exists only with a world loaded.
            if (ZNetScene.instance == null)
            {
                Log("ZNetScene is not up (you are in the menu): load a world and run `alfarprobe lightning`.");
                return;
            }

            var rows = new List<string>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                // Only a Character on the root object makes a prefab a row.
                var character = prefab.GetComponent<Character>();
                if (character == null)
                {
                    continue;
                }
                // Columns have fixed widths: the name is left-aligned in 28 characters, the
                // faction in 12, and health is right-aligned in 7 with no decimals, so a health of
                // 500.4 prints as 'hp=    500'.
                rows.Add($"{prefab.name,-28} faction={character.m_faction,-12} hp={character.m_health,7:0} " +
                         $"boss={(character.m_boss ? "Y" : "n")} lightning={character.m_damageModifiers.m_lightning} " +
                         $"fire={character.m_damageModifiers.m_fire} spirit={character.m_damageModifiers.m_spirit}");
            }

            // An ordinal sort of whole lines orders rows by the padded prefab name, with capital
            // letters before lowercase ones.
            rows.Sort(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                Log(row);
            }
            Log($"{rows.Count} creatures. Anything not 'Normal' under lightning is resistant, weak or immune.");
        }
    }
}
