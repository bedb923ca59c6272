using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim;

/// <summary>
/// Blood potions: brewed from blood essence bases, they heal over time and fill the
/// stomach with blood essence.
/// </summary>
public static class AswidBloodPotions
{
    public const string BaseName = "MeadBaseBloodPotion";
    public const string PotionName = "MeadBloodPotion";
    public const string SuperiorBaseName = "MeadBaseSuperiorBloodPotion";
    public const string SuperiorPotionName = "MeadSuperiorBloodPotion";

    private const string PotionDisplayName = "$rov_item_aswid_bloodpotion_name";
    private const string SuperiorPotionDisplayName = "$rov_item_aswid_superiorbloodpotion_name";

    private const float HealDuration = 8f;
    private const float HealFraction = 0.05f;
    private const float SuperiorHealFraction = 0.1f;

    // Bottles one brew yields.
    private const int BottlesPerBrew = 5;

    // Blood brews ferment this many times faster than other brews.
    public const double FermentSpeedMultiplier = 4.0;

    public static void Register()
    {
        var bloodEffect = CreateEffect(
            "SE_BloodPotion", PotionDisplayName, HealFraction, "BloodEssence", "GemstoneRed");
        var superiorEffect = CreateEffect(
            "SE_SuperiorBloodPotion", SuperiorPotionDisplayName, SuperiorHealFraction,
            "SuperiorBloodEssence", "MoltenCore");

        var bloodBase = CloneItem(
            BaseName, "MeadBaseHealthMinor",
            "$rov_item_aswid_bloodpotionbase_name", "$rov_item_aswid_bloodpotionbase_desc");
        var blood = CloneItem(
            PotionName, "MeadHealthMinor", PotionDisplayName,
            "$rov_item_aswid_bloodpotion_desc");
        var superiorBase = CloneItem(
            SuperiorBaseName, "MeadBaseHealthMedium",
            "$rov_item_aswid_superiorbloodpotionbase_name",
            "$rov_item_aswid_superiorbloodpotionbase_desc");
        var superior = CloneItem(
            SuperiorPotionName, "MeadHealthMedium",
            SuperiorPotionDisplayName, "$rov_item_aswid_superiorbloodpotion_desc");

        AttachEffect(blood, bloodEffect);
        AttachEffect(superior, superiorEffect);

        // Superior essence is crafted from plain essence; both bases are crafted at the
        // mead ketill.
        AddRecipe("SuperiorBloodEssence", new[]
        {
            new RequirementConfig("BloodEssence", 5, 0, true),
        });
        AddRecipe(BaseName, new[]
        {
            new RequirementConfig("BloodEssence", 3, 0, true),
            new RequirementConfig("Blueberries", 5, 0, true),
            new RequirementConfig("MushroomYellow", 5, 0, true),
        });
        AddRecipe(SuperiorBaseName, new[]
        {
            new RequirementConfig("SuperiorBloodEssence", 3, 0, true),
            new RequirementConfig("Sap", 5, 0, true),
            new RequirementConfig("Cloudberry", 5, 0, true),
        });

        AddFermenterConversion(bloodBase, blood);
        AddFermenterConversion(superiorBase, superior);
    }

    private static GameObject CloneItem(
        string prefabName, string source, string displayName, string description)
    {
        var go = PrefabManager.Instance.CreateClonedPrefab(prefabName, source);
        if (go == null)
        {
            Jotunn.Logger.LogWarning(
                $"[Aswid] Could not clone '{source}'; {displayName} not registered.");
            return null;
        }

        var itemDrop = go.GetComponent<ItemDrop>();
        if (itemDrop == null)
        {
            return null;
        }

        var shared = itemDrop.m_itemData.m_shared;
        shared.m_name = displayName;
        shared.m_description = description;
        // The source's effect is cleared; the potions get the blood effect attached later.
        shared.m_consumeStatusEffect = null;

        ItemManager.Instance.AddItem(new CustomItem(go, false));
        return go;
    }

    private static void AttachEffect(GameObject potion, SE_BloodPotion effect)
    {
        var drop = potion != null ? potion.GetComponent<ItemDrop>() : null;
        if (drop == null || effect == null)
        {
            return;
        }
        drop.m_itemData.m_shared.m_consumeStatusEffect = effect;
    }

    private static void AddRecipe(string item, RequirementConfig[] requirements)
    {
        ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
        {
            Item = item,
            Amount = 1,
            CraftingStation = CraftingStations.MeadKetill,
            Requirements = requirements,
        }));
    }

    // The conversion is added straight onto the fermenter prefab, once per base.
    private static void AddFermenterConversion(GameObject from, GameObject to)
    {
        if (from == null || to == null)
        {
            return;
        }

        var fermenterPrefab = PrefabManager.Cache.GetPrefab<GameObject>("fermenter");
        var fermenter = fermenterPrefab != null ? fermenterPrefab.GetComponent<Fermenter>() : null;
        if (fermenter == null)
        {
            Jotunn.Logger.LogWarning(
                "[Aswid] No fermenter prefab; blood potions cannot be brewed.");
            return;
        }

        var fromDrop = from.GetComponent<ItemDrop>();
        var toDrop = to.GetComponent<ItemDrop>();
        if (fromDrop == null || toDrop == null)
        {
            return;
        }

        foreach (var entry in fermenter.m_conversion)
        {
            if (entry != null && entry.m_from == fromDrop)
            {
                return;
            }
        }
        fermenter.m_conversion.Add(new Fermenter.ItemConversion
        {
            m_from = fromDrop,
            m_to = toDrop,
            m_producedItems = BottlesPerBrew,
        });
    }

    private static SE_BloodPotion CreateEffect(
        string name, string displayName, float fraction, string essencePrefab, string iconSource)
    {
        var effect = ScriptableObject.CreateInstance<SE_BloodPotion>();
        effect.name = name;
        effect.m_name = displayName;
        effect.m_tooltip = "$rov_se_aswid_bloodpotion_tooltip";
        effect.m_ttl = HealDuration;
        effect.m_healFraction = fraction;
        effect.m_essencePrefab = essencePrefab;

        // The healing is spread over one-second ticks across the duration.
        effect.m_healthOverTimeDuration = HealDuration;
        effect.m_healthOverTimeInterval = 1f;

        var source = PrefabManager.Cache.GetPrefab<ItemDrop>(iconSource);
        var icons = source != null && source.m_itemData != null && source.m_itemData.m_shared != null
            ? source.m_itemData.m_shared.m_icons
            : null;
        if (icons != null && icons.Length > 0)
        {
            effect.m_icon = icons[0];
        }

        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
        return effect;
    }

    public static void FillStomachs(Player player, string essencePrefabName)
    {
        if (player == null || ObjectDB.instance == null)
        {
            return;
        }

        var prefab = ObjectDB.instance.GetItemPrefab(essencePrefabName);
        var essence = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (essence == null)
        {
            return;
        }

        var foods = Traverse.Create(player).Field("m_foods").GetValue() as IList;
        if (foods == null)
        {
            return;
        }
        foods.Clear();

        // Every food slot is filled with the essence.
        const int slots = 3;
        for (var i = 0; i < slots; i++)
        {
            foods.Add(MakeFood(essence, prefab, essencePrefabName));
        }

        // From progression state 8 on, an Aswid's extra food slot is filled as well.
        if (AswidRace.IsAswid() && BossProgressionManager.GetCurrentProgressionState() >= 8)
        {
            var extra = essence.m_itemData.Clone();
            extra.m_dropPrefab = prefab;
            AswidFoodManager.SetExtraFood(player, extra);
        }

        Traverse.Create(player).Method("UpdateFood", new object[] { 0f, true }).GetValue();
    }

    // Resolved once; the content is compared against the stable hashes of the bases.
    private static readonly MethodInfo GetContentMethod =
        AccessTools.Method(typeof(Fermenter), "GetContent");

    public static bool IsBloodBrew(Fermenter fermenter)
    {
        if (fermenter == null || GetContentMethod == null)
        {
            return false;
        }

        var hash = System.Convert.ToInt32(GetContentMethod.Invoke(fermenter, null));
        return hash != 0
            && (hash == BaseName.GetStableHashCode()
                || hash == SuperiorBaseName.GetStableHashCode());
    }

    private static Player.Food MakeFood(ItemDrop drop, GameObject prefab, string prefabName)
    {
        var data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        return new Player.Food
        {
            m_name = prefabName,
            m_item = data,
            m_time = data.m_shared.m_foodBurnTime,
            m_health = data.m_shared.m_food,
            m_stamina = data.m_shared.m_foodStamina,
            m_eitr = data.m_shared.m_foodEitr,
        };
    }
}

/// <summary>
/// Blood brews ferment faster: their elapsed fermentation time is scaled up. Other
/// brews are left alone.
/// </summary>
[HarmonyPatch(typeof(Fermenter), "GetFermentationTime")]
public static class AswidBloodPotionFermentPatch
{
    public static void Postfix(Fermenter __instance, ref double __result)
    {
        // Nothing is fermenting, so the value is left as it is.
        if (__result <= 0d)
        {
            return;
        }
        if (!AswidBloodPotions.IsBloodBrew(__instance))
        {
            return;
        }
        __result *= AswidBloodPotions.FermentSpeedMultiplier;
    }
}

/// <summary>
/// Heals a share of max health over time and fills the stomach with blood essence.
/// </summary>
public class SE_BloodPotion : SE_Stats
{
    public float m_healFraction = 0.05f;
    public string m_essencePrefab = "";

    // The tooltip gets the heal share as a whole percent and the duration in seconds,
    // both read from the effect so it cannot drift from the actual healing.
    public override string GetTooltipString()
    {
        var text = base.GetTooltipString();
        if (Localization.instance == null)
        {
            return text;
        }
        return Localization.instance.Localize(
            text,
            Mathf.RoundToInt(m_healFraction * 100f).ToString(),
            m_ttl.ToString("0"));
    }

    // Healing is based on max health, so the rate has to be per instance.
    public override void Setup(Character character)
    {
        if (character != null)
        {
            m_healthOverTime = character.GetMaxHealth() * m_healFraction;
        }
        base.Setup(character);

        AswidBloodPotions.FillStomachs(character as Player, m_essencePrefab);
    }
}
