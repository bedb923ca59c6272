// Stand-in for the game's own assembly: Trader. A merchant with its goods and its lines; what it says goes to the
// chat (standard output).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_name = "";
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public class TraderUseItem
    {
    }

    public class ConditionalDialog
    {
    }

    public string m_name = "";
    public float m_hideDialogDelay = 5f;
    public float m_randomTalkInterval = 30f;

    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();

    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();
    public List<string> m_randomGiveItemNo = new List<string>();
    public List<string> m_randomUseItemAlreadyRecieved = new List<string>();
    public List<ConditionalDialog> m_randomTalkConditionals = new List<ConditionalDialog>();

    private Animator m_animator;
    private LookAt m_lookAt;

    private void Start()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_lookAt = GetComponentInChildren<LookAt>();
        InvokeRepeating("RandomTalk", m_randomTalkInterval, m_randomTalkInterval);
    }

    /// <summary>
    /// This is empty here; the game's Trader turns to the nearest player and greets or says goodbye
    /// in Update.
    /// </summary>
    private void Update()
    {
    }

    private void RandomTalk()
    {
        Say(m_randomTalk, "Talk");
    }

    public string GetHoverText()
    {
        // The game's hover text also carries the use-key prompt; here it is the name alone.
        return Localization.instance.Localize(m_name);
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    // Opens the trade window on this trader.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null)
        {
            return false;
        }
        StoreGui.instance.Show(this);
        Say(m_randomStartTrade, "Talk");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // The goods on offer right now: every item of m_items.
    public List<TradeItem> GetAvailableItems()
    {
        // The game leaves out items whose required global key is not set; here nothing is
        // filtered.
        return new List<TradeItem>(m_items);
    }

    public void OnSold()
    {
        Say(m_randomSell, "Sell");
    }

    private void Say(List<string> texts, string trigger)
    {
        if (texts == null || texts.Count == 0)
        {
            return;
        }
        Say(texts[UnityEngine.Random.Range(0, texts.Count)], trigger);
    }

    private void Say(string text, string trigger)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        if (Chat.instance != null)
        {
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.5f, 20f, m_hideDialogDelay, m_name, text, false);
        }
        else
        {
            string who = Localization.instance.Localize(m_name);
            System.Console.WriteLine("[chat] " + (string.IsNullOrEmpty(who) ? "" : who + ": ") + Localization.instance.Localize(text));
        }
    }
}
