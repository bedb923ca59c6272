/*
 * Harmony patches on the game's trader, player, AI, damage and store code, which make objects
 * carrying FactionMerchant act as shops for players of the same faction while
 * FactionsConfig.Merchants is on. Hovering within range marks the merchant as interactable,
 * interacting opens StoreGui, and closing the store makes the merchant speak a joke and starts a
 * protection window. FactionMerchantRuntime holds the shared state. While the store is open for a
 * merchant, or until its window ends, its AI update is skipped and damage from the local player is
 * dropped.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim;

[HarmonyPatch(typeof(Trader), "Update")]
public static class FactionMerchantSuppressAmbientPatch
{
    private static readonly AccessTools.FieldRef<Trader, Animator> AnimatorField =
        AccessTools.FieldRefAccess<Trader, Animator>("m_animator");

    private static readonly AccessTools.FieldRef<Trader, LookAt> LookAtField =
        AccessTools.FieldRefAccess<Trader, LookAt>("m_lookAt");
}

[HarmonyPatch(typeof(Trader), "Start")]
public static class FactionMerchantStopRandomTalkPatch
{
    /// <summary>
    /// Runs after Start, so any invoke scheduled there under the name RandomTalk is cancelled. Only
    /// objects carrying FactionMerchant are affected, so ordinary traders keep their chatter.
    /// </summary>
    public static void Postfix(Trader __instance)
    {
        if (!FactionsConfig.Merchants) return;
        if (__instance.GetComponent<FactionMerchant>() == null) return;
        __instance.CancelInvoke("RandomTalk");
    }
}

// rende il mercante interagibile al passaggio, toggle da config
[HarmonyPatch(typeof(Player), "UpdateHover")]
public static class FactionMerchantHoverPatch
{
    // distanza massima di interazione col pg
    private const float MaxTalkDistance = 5f;

    /// <summary>
    /// Reads the private hovered character. If it is a same-faction merchant within 5 units, it is
    /// written into m_hovering so that the interact path targets it. The check uses &gt;, so
    /// exactly 5 units still counts.
    /// </summary>
    public static void Postfix(Player __instance)
    {
        if (!FactionsConfig.Merchants) return;

        var traverse = Traverse.Create(__instance);
        var creature = traverse.Field("m_hoveringCreature").GetValue<Character>();
        if (creature == null) return;

        var go = creature.gameObject;
        if (go.GetComponent<FactionMerchant>() == null) return;
        if (!FactionHostilityPatch.IsSameFaction(__instance, creature)) return;
        if (Vector3.Distance(__instance.transform.position, go.transform.position) > MaxTalkDistance) return;

        traverse.Field("m_hovering").SetValue(go);
    }
}
// servde a fare partire la finestra del negozio
[HarmonyPatch(typeof(Player), "Interact")]
public static class FactionMerchantInteractPatch
{
    /// <summary>
    /// Returning false skips the original Interact. Config off, a null object or a non-merchant all
    /// return true and get the normal behaviour. GetComponentInParent lets a hit on a child
    /// collider still find the merchant. Held presses, a missing Trader and a missing StoreGui are
    /// consumed without opening anything.
    /// </summary>
    public static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
    {
        if (go == null || !FactionsConfig.Merchants) return true;

        var merchant = go.GetComponentInParent<FactionMerchant>();
        if (merchant == null) return true;

        // hold = tasto di interazione tenuto premuto
        if (hold) return false;

        var trader = merchant.GetComponent<Trader>();
        if (trader == null || StoreGui.instance == null) return false;

        StoreGui.instance.Show(trader);
        // il trader pronuncia la frase di inizio scambio
        Traverse.Create(trader).Method("Say", new object[] { trader.m_randomStartTrade, "Talk" }).GetValue();
        return false;
    }
}
// gelo movimenti durante le trade
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
public static class FactionMerchantFreezeAIPatch
{
    /// <summary>
    /// While the character is protected, UpdateAI is skipped and reports false, so the merchant
    /// makes no AI move that frame.
    /// </summary>
    public static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        if (!FactionsConfig.Merchants) return true;
        if (!FactionMerchantRuntime.IsProtected(Traverse.Create(__instance).Field("m_character").GetValue<Character>())) return true;

        __result = false;
        return false;
    }
}
// blocca danni durante le trade
[HarmonyPatch(typeof(Character), "ApplyDamage")]
public static class FactionMerchantBlockAttackPatch
{
    /// <summary>
    /// Only hits whose attacker is the local player are dropped, and only for a protected
    /// character. Hits from anyone else, or with no attacker, are applied as usual.
    /// </summary>
    public static bool Prefix(Character __instance, HitData hit)
    {
        if (!FactionsConfig.Merchants) return true;
        if (hit == null) return true;
        if (hit.GetAttacker() != Player.m_localPlayer) return true;

        return !FactionMerchantRuntime.IsProtected(__instance);
    }
}
// a finestra del mercante chiusa, fa parlare il mercante, poi continua a non poterlo toccare per m_hideDialogDelay secondi
[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
public static class FactionMerchantCloseDialoguePatch
{
    /// <summary>
    /// Prefix reads the store's trader before Hide runs and hands it to Postfix through this field.
    /// Postfix clears the field once it has read it.
    /// </summary>
    private static Trader _closingTrader;

    public static void Prefix(StoreGui __instance)
    {
        _closingTrader = FactionMerchantRuntime.GetActiveTrader(__instance);
    }

    public static void Postfix(StoreGui __instance)
    {
        var trader = _closingTrader;
        _closingTrader = null;
        if (trader == null) return;

        var go = trader.gameObject;
        var merchant = go.GetComponent<FactionMerchant>();
        if (merchant == null) return;

        var line = FactionMerchantRuntime.PickJokeLine(merchant.Shop);
        if (!string.IsNullOrEmpty(line))
        {
            Traverse.Create(trader).Method("Say", new object[] { line, "Talk" }).GetValue();
        }

        // Starts the window at close time. For example, a delay of 5 at Time.time 100 protects the
        // merchant until 105.
        FactionMerchantRuntime.BeginProtection(go.GetComponent<Character>(), trader.m_hideDialogDelay);
    }
}

/// <summary>
/// Stato runtime condiviso dalle patch dei mercanti
/// </summary>
public static class FactionMerchantRuntime
{
    // ultimo mercante con cui si è commerciato e fine della sua protezione
    private static Character _lastTraded;
    /// <summary>
    /// Only one merchant is tracked. Calling BeginProtection for another merchant replaces this
    /// merchant and its end time.
    /// </summary>
    private static float _protectUntil;

    public static Trader GetActiveTrader(StoreGui gui)
    {
        return gui == null ? null : Traverse.Create(gui).Field("m_trader").GetValue<Trader>();
    }

    public static void BeginProtection(Character trader, float seconds)
    {
        _lastTraded = trader;
        _protectUntil = Time.time + seconds;
    }

    /// <summary>
    /// True while the store is visible for this character's trader, or while this character is the
    /// last traded merchant and its end time has not passed. Null is never protected.
    /// </summary>
    public static bool IsProtected(Character character)
    {
        if (character == null) return false;

        var active = GetActiveTrader(StoreGui.instance);
        if (StoreGui.IsVisible() && active != null && active.GetComponent<Character>() == character)
        {
            return true;
        }

        return character == _lastTraded && Time.time < _protectUntil;
    }

    public static string PickJokeLine(FactionMerchantCatalog.ShopDefinition shop)
    {
        if (shop == null) return null;
        if (!FactionMerchantJokes.Lines.TryGetValue(shop.JokeCategory, out var lines)) return null;
        if (lines.Length == 0) return null;

        return lines[Random.Range(0, lines.Length)];
    }
}
