/*
 * Walks ObjectDB's item prefabs, keeps those whose shared item data names a consume status effect,
 * and writes one log line for each. Run does the filtering and counting; Describe renders the
 * effect by reflecting over its public instance fields, and IsDefault decides which of those
 * fields to leave out. The count drives the closing summary, which goes to both the console and
 * the log, so a zero count is reported rather than passing silently.
 */
using System;
using System.Collections;
using System.Reflection;
using Jotunn.Entities;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    ///     Debug console command that logs every consumable carrying a status effect, with each public field of
    ///     that effect that is not at its default. An optional argument filters prefab names by substring,
    ///     case-insensitively.
    /// </summary>
    public class DumpPotionsCommand : ConsoleCommand
    {
        public override string Name => "dumppotions";

        public override string Help =>
            "[DEBUG] Lists every consumable with a status effect and what that effect carries, so it can " +
            "be told whether a mercenary would feel it. Optional filter: dumppotions <substring>.";

        public override void Run(string[] args)
        {
            // Without an ObjectDB there is no item list to walk, so the command stops after
            // telling the console.
            if (ObjectDB.instance == null)
            {
                Console.instance.Print("ObjectDB is not up yet - be in a world.");
                return;
            }

            // Only the first argument is used. Both it and each prefab name are lower-cased
            // invariantly, so "Mead" and "mead" match alike; with no argument the filter stays
            // null and every prefab passes.
            string filter = args.Length > 0 ? args[0].ToLowerInvariant() : null;
            int found = 0;

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }

                // Substring test: the filter "health" keeps "MeadHealthMinor" because the
                // lower-cased name contains it.
                if (filter != null && !prefab.name.ToLowerInvariant().Contains(filter))
                {
                    continue;
                }

                ItemDrop item = prefab.GetComponent<ItemDrop>();
                // Items without drop data or shared data cannot carry a consume effect, so they
                // are skipped before that field is read.
                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                {
                    continue;
                }

                StatusEffect effect = item.m_itemData.m_shared.m_consumeStatusEffect;
                if (effect == null)
                {
                    continue;
                }

                found++;
                // Each hit logs the prefab name, the effect's runtime type and asset name, then
                // the Describe output on an indented second line.
                Jotunn.Logger.LogInfo($"[Potion] {prefab.name} ({effect.GetType().Name} '{effect.name}')\n           {Describe(effect)}");
            }

            // found counts only prefabs that passed the filter and carried an effect.
            string summary = found == 0
                ? "No consumable carried a status effect - check the filter."
                : $"{found} drinkable(s) written to the log with everything their effect carries.";

            Console.instance.Print(summary);
            Jotunn.Logger.LogInfo($"[Potion] {summary}");
        }

        /// <summary>Every public field that is not sitting at its default, so the line stays readable on a container effect that only sets a few of them.</summary>
        private static string Describe(StatusEffect effect)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            // Public instance fields include inherited public ones, so the base StatusEffect
            // fields appear alongside those of the subclass.
            foreach (FieldInfo field in effect.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = field.GetValue(effect);
                if (IsDefault(value))
                {
                    continue;
                }

                string rendered;
                // Floats print with at most three decimals, so 1.25f gives 1.25 and 0.3333f gives
                // 0.333. Collections show only their count, such as [2], and any other object
                // shows just its type name.
                if (value is float f)
                {
                    rendered = f.ToString("0.###");
                }
                else if (value is int || value is bool || value is string)
                {
                    rendered = value.ToString();
                }
                else if (value is System.Collections.ICollection collection)
                {
                    rendered = $"[{collection.Count}]";
                }
                else
                {
                    rendered = value.GetType().Name;
                }

                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(field.Name).Append('=').Append(rendered);
            }

            // An effect whose public fields are all at default gets this fallback text instead of
            // an empty line.
            return builder.Length > 0 ? builder.ToString() : "(carries nothing - a flavour effect only)";
        }

        /// <summary>
        /// Counts null, zero, false, empty strings and empty collections as unset, so Describe
        /// skips them.
        /// </summary>
        private static bool IsDefault(object value)
        {
            if (value == null)
            {
                return true;
            }

            if (value is float numeric)
            {
                // Approximately rather than == lets float noise very close to zero still count as
                // unset.
                return Mathf.Approximately(numeric, 0f);
            }

            if (value is int whole)
            {
                return whole == 0;
            }

            if (value is bool flag)
            {
                return !flag;
            }

            if (value is string text)
            {
                return string.IsNullOrEmpty(text);
            }

            if (value is System.Collections.ICollection collection)
            {
                return collection.Count == 0;
            }

            // A Unity object that has been destroyed counts as unset.
            return value is UnityEngine.Object unityObject && unityObject == null;
        }
    }
}
