/*
 * Builds the War Vulture item at registration time. A skeleton staff prefab is cloned and renamed,
 * durability is turned off, and every cost and spawn on both attacks is cleared. The held model is
 * then replaced with a mesh-only copy of a trophy, and the item, the rider visual template and a
 * forge recipe are registered in that order. If the clone or its ItemDrop is missing, Register
 * logs a warning and registers nothing. The two IsWarVulture checks recognise the item by its drop
 * prefab's name, and the cast, cost, recipe and mount code all rely on them.
 */
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace RacesOfValheim
{
    public static class WarVultureItem
    {
        /// <summary>
        /// IsWarVulture compares drop prefab names against this value, so renaming it changes which
        /// items count as the War Vulture.
        /// </summary>
        public const string PrefabName = "WarVulture";
        public const string DisplayName = "$rov_item_warvulture_name";
        private const string SourcePrefab = "StaffSkeleton";
        private const string TrophyPrefab = "TrophyVolture";
        private const string Label = "WarVulture";

        private const string GreydwarfEye = "GreydwarfEye";
        private const string BlackMetalIngot = "BlackMetal";
        private const string RawLoxMeat = "LoxMeat";

        public static void Register()
        {
            // A null clone stops registration before any item or recipe exists, so the War Vulture
            // is simply absent from the game.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, SourcePrefab);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[" + Label + "] Could not clone " + SourcePrefab + "; " + DisplayName + " not registered.");
                return;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Jotunn.Logger.LogWarning("[" + Label + "] " + SourcePrefab + " clone has no usable ItemDrop; " + DisplayName + " not registered.");
                return;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = DisplayName;
            shared.m_description = "$rov_item_warvulture_desc";
            shared.m_useDurability = false;
            // Stripping happens before AddItem, so the registered item never carries the staff's
            // costs or spawns.
            Strip(shared);
            // A failed swap only logs a warning, and the item is still registered with the staff's
            // look.
            SwapHandModel(prefab);

            ItemManager.Instance.AddItem(new CustomItem(prefab, false));

            // Runs only after the item is added; WarVultureMount refuses to summon unless this
            // template reports Ready.
            WarVultureVisual.BuildTemplate();

            // Ten eyes, two black metal and two lox meat at a level 1 forge; Recover lets the
            // inputs come back when the item is deconstructed.
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Item = PrefabName,
                Amount = 1,
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = GreydwarfEye, Amount = 10, Recover = true },
                    new RequirementConfig { Item = BlackMetalIngot, Amount = 2, Recover = true },
                    new RequirementConfig { Item = RawLoxMeat, Amount = 2, Recover = true }
                }
            }));
            Jotunn.Logger.LogInfo("[" + Label + "] " + DisplayName + " registered: no eitr, no health, no stamina, no skeleton.");
        }

        private static void Strip(ItemDrop.ItemData.SharedData shared)
        {
            // The primary and secondary attacks are stripped alike, so either button casts for
            // free.
            StripAttack(shared.m_attack);
            StripAttack(shared.m_secondaryAttack);
        }

        private static void StripAttack(Attack attack)
        {
            // A weapon without a secondary attack has a null one here, and it is skipped.
            if (attack == null)
            {
                return;
            }
            attack.m_attackEitr = 0f;
            attack.m_drawEitrDrain = 0f;
            attack.m_reloadEitrDrain = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_attackHealthLowBlockUse = false;
            attack.m_attackHealthReturnHit = 0f;
            attack.m_attackStamina = 0f;
            attack.m_drawStaminaDrain = 0f;
            attack.m_reloadStaminaDrain = 0f;
            // With no projectile and no trigger or hit spawns left, the cast produces nothing in
            // the world; the cast patch supplies the mount behaviour instead.
            attack.m_attackProjectile = null;
            attack.m_spawnOnTrigger = null;
            attack.m_spawnOnHit = null;
            attack.m_spawnOnHitChance = 0f;
        }

        // The bird-on-a-stick look, taken from the trophy. If this is skipped the
        // item keeps the skeleton staff's look, so say so in the log.
        private static void SwapHandModel(GameObject prefab)
        {
            // The search is depth-first and returns the first transform named 'attach', including
            // the root itself.
            Transform attach = FindChild(prefab.transform, "attach");
            if (attach == null)
            {
                Jotunn.Logger.LogWarning("[" + Label + "] The " + SourcePrefab + " clone has no 'attach' child, so the held model was left as the vanilla staff. VisEquipment draws nothing else, so there was nowhere else to put it.");
                return;
            }
            GameObject trophy = PrefabManager.Cache.GetPrefab<GameObject>(TrophyPrefab);
            if (trophy == null)
            {
                Jotunn.Logger.LogWarning("[" + Label + "] No '" + TrophyPrefab + "' to borrow; the item keeps the skeleton staff's look.");
                return;
            }

            // Children are destroyed in reverse order because destroying one shifts the indices of
            // those after it.
            for (int i = attach.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(attach.GetChild(i).gameObject);
            }
            // Renderers sitting directly on 'attach' are removed too, so only the new trophy model
            // is drawn.
            Renderer[] renderers = attach.GetComponents<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    Object.DestroyImmediate(renderers[i]);
                }
            }

            GameObject holder = new GameObject("WarVultureTrophy");
            holder.transform.SetParent(attach, false);
            // The holder stays inactive while the trophy copy is stripped, so the copy's scripts
            // are not woken before their components are removed.
            holder.SetActive(false);
            GameObject copy = Object.Instantiate(trophy, holder.transform);
            copy.name = "model";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // The scale is read from config once, at registration; for example a HandModelScale of
            // 0.5 halves the trophy in every axis.
            copy.transform.localScale = Vector3.one * WarVultureConfig.HandModelScale.Value;
            StripToMeshesOnly(copy);
            holder.SetActive(true);
        }

        // Everything that is not a transform or a mesh goes, except what
        // ModelBorrow marks as required. Repeated while anything was removed,
        // since some components can only go once others are gone.
        private static void StripToMeshesOnly(GameObject copy)
        {
            // Passes are capped at six, so a component that never goes cannot loop forever.
            for (int pass = 0; pass < 6; pass++)
            {
                bool removedAnything = false;
                // The true argument also collects components on inactive children, which here
                // means the whole copy, since its holder is inactive.
                Component[] components = copy.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null || component is Transform || component is MeshFilter || component is MeshRenderer || component is SkinnedMeshRenderer || ModelBorrow.IsRequired(component))
                    {
                        continue;
                    }
                    Object.DestroyImmediate(component);
                    // Unity's overloaded == reports a destroyed object as null, so this check
                    // confirms the destroy took effect before counting the pass as progress.
                    if (component == null)
                    {
                        removedAnything = true;
                    }
                }
                // A pass that removed nothing ends the loop early, because further passes would
                // find the same components.
                if (!removedAnything)
                {
                    return;
                }
            }
        }

        private static Transform FindChild(Transform root, string name)
        {
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChild(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public static bool IsWarVulture(ItemDrop.ItemData item)
        {
            // Identity rests only on the drop prefab's name, so any item whose drop prefab is
            // named WarVulture matches.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;
        }

        public static bool IsWarVultureContext(ItemDrop.ItemData weapon)
        {
            if (weapon != null)
            {
                return IsWarVulture(weapon);
            }
            // Lets the cost patch decide when the attack carries no weapon field, by falling back
            // to what the local player holds.
            Player player = Player.m_localPlayer;
            return player != null && IsWarVulture(player.GetCurrentWeapon());
        }
    }
}
