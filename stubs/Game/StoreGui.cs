// Stand-in for the game's own assembly: StoreGui, the trade window. Nothing is drawn: Show opens it for a trader,
// FillList lists the trader's goods to standard output, Hide closes it. Unless set up otherwise, Awake builds the
// window's parts as a plain object tree: the item list root, an inactive row template (icon, name, a coin image
// holding the price, a Button and a UITooltip), the tooltip anchor, the sell button and the coin text.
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
        if (m_listRoot == null)
        {
            BuildWindow();
        }
    }

    private void BuildWindow()
    {
        m_listRoot = NewRect("ItemList", transform, new Vector2(300f, 500f));
        m_itemlistBaseSize = m_listRoot.rect.height;

        RectTransform row = NewRect("ItemElement", transform, new Vector2(280f, 60f));
        row.gameObject.AddComponent<Button>();
        row.gameObject.AddComponent<UITooltip>();
        NewRect("icon", row, new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
        NewRect("name", row, new Vector2(160f, 30f)).gameObject.AddComponent<TMP_Text>();
        RectTransform coin = NewRect("coin_bkg", row, new Vector2(60f, 30f));
        coin.gameObject.AddComponent<Image>();
        NewRect("price", coin, new Vector2(60f, 30f)).gameObject.AddComponent<TMP_Text>();
        row.gameObject.SetActive(false);
        m_listElement = row.gameObject;

        m_tooltipAnchor = NewRect("TooltipAnchor", transform, new Vector2(0f, 0f));
        m_sellButton = NewRect("SellButton", transform, new Vector2(100f, 40f)).gameObject.AddComponent<Button>();
        m_coinText = NewRect("coins", transform, new Vector2(100f, 30f)).gameObject.AddComponent<TMP_Text>();
    }

    // A UI child of the given size (the Hud's parts are made the same way).
    internal static RectTransform NewRect(string name, Transform parent, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = size;
        return rect;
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
        if (m_coinPrefab == null && ObjectDB.instance != null)
        {
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            m_coinPrefab = coins != null ? coins.GetComponent<ItemDrop>() : null;
        }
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
