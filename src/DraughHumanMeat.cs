using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
namespace RacesOfValheim
{
    /**
    * Human Meat, the Draugh's own food (Jotunn CustomItem "HumanMeat"). It looks like a tinted
    * "RawMeat" and takes its nourishment from "BloodPudding": health and stamina are folded into
    * health, eitr, regen, burn time, stack size and the consume status effect are copied, all scaled
    * by the configured nourishment multiplier.
    */
    internal static class DraughHumanMeat
    {
        public const string PrefabName = "HumanMeat";
        private const string LookSource = "RawMeat";
        private const string NourishmentSource = "BloodPudding";
        private static readonly Color Tint = new Color(0.62f, 0.34f, 0.38f, 1f);

        public static void Register()
        {
            var look = FindItem(LookSource);
            var nourishment = FindItem(NourishmentSource);
            if (look == null || nourishment == null)
            {
                Jotunn.Logger.LogWarning($"[Draugh] Human Meat not registered: " +
                    $"'{LookSource}' {(look == null ? "missing" : "ok")}, " +
                    $"'{NourishmentSource}' {(nourishment == null ? "missing" : "ok")}.");
                return;
            }

            var custom = new CustomItem(PrefabName, LookSource);
            var shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$rov_item_draugh_humanmeat_name";
            shared.m_description = "$rov_item_draugh_humanmeat_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;

            // Changing this setting requires a game restart (Human Meat's stats are baked in at start-up).
            float nourishmentMultiplier = DraughConfig.HumanMeatNourishmentMultiplier.Value;
            shared.m_food = (nourishment.m_itemData.m_shared.m_food
                + nourishment.m_itemData.m_shared.m_foodStamina) * nourishmentMultiplier;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = nourishment.m_itemData.m_shared.m_foodEitr * nourishmentMultiplier;
            shared.m_foodRegen = nourishment.m_itemData.m_shared.m_foodRegen;
            shared.m_foodBurnTime = nourishment.m_itemData.m_shared.m_foodBurnTime;
            shared.m_maxStackSize = nourishment.m_itemData.m_shared.m_maxStackSize;
            shared.m_consumeStatusEffect = nourishment.m_itemData.m_shared.m_consumeStatusEffect;
            Recolour(custom.ItemDrop.gameObject);
            ItemManager.Instance.AddItem(custom);

            Jotunn.Logger.LogInfo($"[Draugh] Human Meat registered from '{LookSource}' + " +
                $"'{NourishmentSource}': " +
                $"type={shared.m_itemType} food={shared.m_food:F0} stamina={shared.m_foodStamina:F0} " +
                $"eitr={shared.m_foodEitr:F0} regen={shared.m_foodRegen:F0} " +
                $"burn={shared.m_foodBurnTime:F0}s stack={shared.m_maxStackSize}.");
        }

        private static ItemDrop FindItem(string prefabName)
        {
            var prefab = PrefabManager.Cache.GetPrefab<GameObject>(prefabName);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        // A separate material instance per renderer, never "_Color" written onto a shared, cached one.
        private static void Recolour(GameObject root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                var materials = r.sharedMaterials;
                if (materials == null) { continue; }
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) { continue; }
                    var copy = new Material(materials[i]);
                    if (copy.HasProperty("_Color")) { copy.color = copy.color * Tint; }
                    materials[i] = copy;
                }
                r.sharedMaterials = materials;
            }
        }

    }
}
