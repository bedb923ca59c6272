using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim;
// Aggiunge allo store l'opzione di vendere

// Colonna di vendita inclusa nella finestra dello store dei mercanti di fazione

[HarmonyPatch(typeof(StoreGui), "Awake")]
public static class FactionMerchantSellPanelSetupPatch
{
    public static void Postfix(StoreGui __instance)
    {
        FactionMerchantSellPanel.CreateSellColumn(__instance);
    }
}

[HarmonyPatch(typeof(StoreGui), "FillList")]
public static class FactionMerchantSellPanelFillPatch
{
    public static void Postfix(StoreGui __instance)
    {
        FactionMerchantSellPanel.RefreshSellColumn(__instance);
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
public static class FactionMerchantSellPanelHidePatch
{
    public static void Postfix(StoreGui __instance)
    {
        FactionMerchantSellPanel.ClearSellColumn();
    }
}
