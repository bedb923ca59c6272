// Stand-in for the game's own assembly: StoreGui, the trade window. Nothing is drawn: Show opens it for a trader,
// FillList lists the trader's goods to standard output, Hide closes it.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public float m_itemSpacing = 64f;
    public RectTransform m_tooltipAnchor;
    public ItemDrop m_coinPrefab;
    public Button m_sellButton;
    public TMP_Text m_coinText;

    private Trader m_trader;
    private float m_itemlistBaseSize;
    private Trader.TradeItem m_selectedItem;
    private bool m_visible;
    private List<Trader.TradeItem> m_shown = new List<Trader.TradeItem>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        // A trader that went away closes the window.
        if (m_visible && m_trader == null)
        {
            Hide();
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show(Trader trader)
    {
        if (trader == null)
        {
            return;
        }
        m_trader = trader;
        m_visible = true;
        m_selectedItem = null;
        System.Console.WriteLine("[store] " + Localization.instance.Localize(trader.m_name));
        FillList();
    }

    public void Hide()
    {
        m_visible = false;
        m_trader = null;
        m_selectedItem = null;
        m_shown.Clear();
    }

    private void FillList()
    {
        m_shown = m_trader != null ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        for (int i = 0; i < m_shown.Count; i++)
        {
            Trader.TradeItem item = m_shown[i];
            string name = item.m_prefab != null ? item.m_prefab.name : item.m_name;
            System.Console.WriteLine("[store] " + i + ": " + Localization.instance.Localize(name ?? "")
                + " x" + item.m_stack + " for " + item.m_price);
        }
    }

    private void SelectItem(int index, bool center)
    {
        m_selectedItem = index >= 0 && index < m_shown.Count ? m_shown[index] : null;
    }

    // Nothing of the player's is offered for sale in the stand-in.
    private void SellItem()
    {
    }
}
