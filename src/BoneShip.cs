/*
 * Builds the three bone ship pieces by cloning the game's karve, longship and Ashlands ship, and
 * exposes crew caps and hull size for each kind. Register first registers the archer prefab. Each
 * ship clone is then marked with BoneShipMarker, given a tinted worn hull, a sail change and
 * roster, fittings and rower components, and added to the hammer table with a Wishbone cost. Ship
 * kinds are told apart by the name prefix of the instance, and EnsureKnown teaches the player
 * every registered ship piece.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
public static class BoneShip
{
    /// <summary>
    /// Name is the new prefab name and Source is the game prefab it is cloned from. KeyStem is the
    /// middle of the localisation keys, so "karve" gives $rov_piece_boneship_karve_name.
    /// </summary>
    private struct Spec
    {
        public string Name;
        public string Source;
        public string KeyStem;

        public Spec(string name, string source, string keyStem)
        {
            this.Name = name;
            this.Source = source;
            this.KeyStem = keyStem;
        }
    }

    public const string KarveName = "BoneKarve";
    public const string LongshipName = "BoneLongship";
    public const string AshlandsName = "BoneAshlands";
    public const string AltarName = "$rov_piece_boneship_altar_name";

    private static readonly Spec[] Specs = new Spec[]
    {
        new Spec(KarveName, "Karve", "karve"),
        new Spec(LongshipName, "VikingShip", "longship"),
        new Spec(AshlandsName, "VikingShip_Ashlands", "ashlands")
    };

    private const int KarveMelee = 2;
    private const int KarveRanged = 2;
    private const int LongshipMelee = 4;
    private const int LongshipRanged = 4;
    private const int AshlandsMelee = 6;
    private const int AshlandsRanged = 6;

    public static int MeleeCapOf(Component ship)
    {
        // Karve is tested first, then Ashlands. Anything else, including null or any other ship,
        // gets the longship value of 4.
        return IsKarve(ship) ? KarveMelee : (IsAshlands(ship) ? AshlandsMelee : LongshipMelee);
    }

    public static int RangedCapOf(Component ship)
    {
        return IsKarve(ship) ? KarveRanged : (IsAshlands(ship) ? AshlandsRanged : LongshipRanged);
    }

    private static bool IsAshlands(Component ship)
    {
        // StartsWith is used rather than equality because spawned instances carry Unity's
        // "(Clone)" suffix on their names.
        return ship != null && ship.name.StartsWith(AshlandsName);
    }

    private static bool IsKarve(Component ship)
    {
        return ship != null && ship.name.StartsWith(KarveName);
    }

    public static bool IsKarveShip(Component ship)
    {
        return IsKarve(ship);
    }

    // Half the length of the ship's onboard trigger along its z axis.
    public static float HalfLengthOf(Component ship)
    {
        if (ship == null)
        {
            return 0f;
        }
        // Returns 0 when the trigger child or its box is missing. For example, a box size.z of 12
        // with a localScale.z of 0.5 gives 3.
        Transform t = ship.transform.Find("OnboardTrigger");
        BoxCollider box = t != null ? t.GetComponent<BoxCollider>() : null;
        return box != null ? Mathf.Abs(box.size.z * t.localScale.z) * 0.5f : 0f;
    }

    public const float SailK = 0.75f;

    private const string WishbonePrefab = "Wishbone";

    private static string DisplayKey(Spec s)
    {
        return "$rov_piece_boneship_" + s.KeyStem + "_name";
    }

    private static string DescriptionKey(Spec s)
    {
        return "$rov_piece_boneship_" + s.KeyStem + "_desc";
    }

    private static RequirementConfig[] CostOf(string name)
    {
        // Recipes are matched by prefab name. Any name that is neither karve nor longship, which
        // here means the Ashlands ship, takes the default recipe, with fine wood and 200 bone
        // fragments.
        switch (name)
        {
            case KarveName:
                return new RequirementConfig[]
                {
                    new RequirementConfig(WishbonePrefab, 1, 0, true),
                    new RequirementConfig("Wood", 30, 0, true),
                    new RequirementConfig("BoneFragments", 60, 0, true),
                    new RequirementConfig("Resin", 10, 0, true)
                };
            case LongshipName:
                return new RequirementConfig[]
                {
                    new RequirementConfig(WishbonePrefab, 1, 0, true),
                    new RequirementConfig("Wood", 60, 0, true),
                    new RequirementConfig("BoneFragments", 120, 0, true),
                    new RequirementConfig("Resin", 20, 0, true)
                };
            default:
                return new RequirementConfig[]
                {
                    new RequirementConfig(WishbonePrefab, 1, 0, true),
                    new RequirementConfig("FineWood", 60, 0, true),
                    new RequirementConfig("BoneFragments", 200, 0, true),
                    new RequirementConfig("Resin", 30, 0, true)
                };
        }
    }

    public static bool IsBoneShip(Ship ship)
    {
        // Ships are identified by the marker component rather than by name, so only prefabs built
        // by RegisterShip qualify.
        return ship != null && ship.GetComponent<BoneShipMarker>() != null;
    }

    public static void Register()
    {
        BoneShipArcher.Register();
        foreach (Spec spec in Specs)
        {
            RegisterShip(spec);
        }
    }

    private static void RegisterShip(Spec spec)
    {
        // A failed clone skips only this ship; the other ships still register.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(spec.Name, spec.Source);
        if (prefab == null)
        {
            Jotunn.Logger.LogWarning($"[BoneShip] Could not clone '{spec.Source}'; {spec.Name} is not registered.");
            return;
        }
        // Components are added before the Piece check, so a clone without a Piece is left modified
        // but is never added to the hammer.
        prefab.AddComponent<BoneShipMarker>();
        RotHull(prefab, spec.Name);
        BoneShipSail.Apply(prefab, spec.Name);
        prefab.AddComponent<BoneShipRoster>();
        prefab.AddComponent<BoneShipFittings>();
        prefab.AddComponent<BoneShipRowers>();
        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null)
        {
            Jotunn.Logger.LogWarning($"[BoneShip] The cloned '{spec.Source}' has no Piece; {spec.Name} is not registered.");
            return;
        }
        // Name and description are set on the Piece as well as in the PieceConfig below. The icon
        // is replaced only when the borrowed one exists; otherwise the Piece keeps its cloned
        // icon.
        piece.m_name = DisplayKey(spec);
        piece.m_description = DescriptionKey(spec);
        Sprite icon = BorrowIcon("TrophySkeleton");
        if (icon != null)
        {
            piece.m_icon = icon;
        }
        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
        {
            Name = DisplayKey(spec),
            Description = DescriptionKey(spec),
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            CraftingStation = CraftingStations.Workbench,
            Icon = icon,
            Requirements = CostOf(spec.Name)
        }));
    }

    // The worn hull becomes the new one, the original new hull is hidden, and the worn hull is tinted.
    private static void RotHull(GameObject prefab, string name)
    {
        WearNTear wear = prefab.GetComponent<WearNTear>();
        if (wear == null || wear.m_new == null || wear.m_worn == null)
        {
            Jotunn.Logger.LogWarning($"[BoneShip] {name}: WearNTear has no new/worn hull to swap; the hull stays as it is.");
            return;
        }
        GameObject hull = wear.m_new;
        GameObject rot = wear.m_worn;
        // This guards against both slots pointing to one object, which would otherwise hide the
        // only hull.
        if (hull == rot)
        {
            return;
        }
        wear.m_new = rot;
        hull.SetActive(false);
        Tint(rot, RotTint);
    }

    private static readonly Color RotTint = new Color(0.8f, 0.82f, 0.72f, 1f);

    // Each distinct Custom/Piece material is cloned once and the clone shared, so the shared originals stay untouched.
    private static void Tint(GameObject root, Color tint)
    {
        // sharedMaterials returns a copy of the array, so the array is assigned back, and only
        // when a slot changed. Inactive children are included and particle renderers are skipped.
        Dictionary<Material, Material> clones = new Dictionary<Material, Material>();
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer)
            {
                continue;
            }
            Material[] mats = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                // Only materials on the Custom/Piece shader that have a _Color property are
                // tinted.
                if (m == null || m.shader == null || m.shader.name != "Custom/Piece" || !m.HasProperty("_Color"))
                {
                    continue;
                }
                Material clone;
                if (!clones.TryGetValue(m, out clone))
                {
                    clone = new Material(m) { name = m.name + "_bone" };
                    // The colour is multiplied per channel, so a white base becomes (0.8, 0.82,
                    // 0.72, 1).
                    clone.SetColor("_Color", m.GetColor("_Color") * tint);
                    clones[m] = clone;
                }
                mats[i] = clone;
                changed = true;
            }
            if (changed)
            {
                renderer.sharedMaterials = mats;
            }
        }
    }

    public static void EnsureKnown(Player player)
    {
        if (player == null)
        {
            return;
        }
        // Traverse calls AddKnownPiece and UpdateAvailablePiecesList on the player by name. Ships
        // whose prefab or Piece is missing are skipped. The build list is rebuilt once after all
        // additions, or not at all if nothing was added.
        Traverse traverse = Traverse.Create(player);
        bool added = false;
        foreach (Spec spec in Specs)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(spec.Name);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                continue;
            }
            traverse.Method("AddKnownPiece", piece).GetValue();
            added = true;
        }
        if (added)
        {
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }
    }

    private static Sprite BorrowIcon(string prefabName)
    {
        // Takes the first icon of the named item prefab from Jotunn's cache. Logs a warning and
        // returns null when the prefab, its shared data or that icon is missing.
        ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
        Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_icons : null;
        if (icons != null && icons.Length > 0 && icons[0] != null)
        {
            return icons[0];
        }
        Jotunn.Logger.LogWarning($"[BoneShip] Could not borrow the icon from '{prefabName}'.");
        return null;
    }
}
}
