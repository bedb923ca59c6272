// Stand-in for the game's own assembly: Hud. Nothing is drawn; the bars are the fields the plugin reads. Unless
// set up otherwise, Awake builds the parts the plugin finds as a plain object tree: hudroot (with the Canvas),
// hudroot/healthpanel with the food slots food0..food2 (each an icon "foodicon<n>" and a "time" text) and the food
// bar root, the stamina bar root and the mount stamina bar (a GuiBar, hidden) beside it, and the build menu's
// requirement rows (res_icon, res_name, res_amount and a UITooltip).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public RectTransform m_staminaBar2Root;
    public RectTransform m_foodBarRoot;
    public GameObject[] m_requirementItems = new GameObject[0];

    private GuiBar m_mountStaminaBar;

    private void Awake()
    {
        instance = this;
        if (m_staminaBar2Root == null)
        {
            BuildHud();
        }
    }

    private void BuildHud()
    {
        RectTransform root = StoreGui.NewRect("hudroot", transform, new Vector2(1920f, 1080f));
        root.gameObject.AddComponent<Canvas>();

        RectTransform health = StoreGui.NewRect("healthpanel", root, new Vector2(200f, 200f));
        for (int i = 0; i < 3; i++)
        {
            RectTransform food = StoreGui.NewRect("food" + i, health, new Vector2(40f, 40f));
            food.localPosition = new Vector3(0f, 50f + 45f * i, 0f);
            StoreGui.NewRect("foodicon" + i, food, new Vector2(32f, 32f)).gameObject.AddComponent<Image>();
            StoreGui.NewRect("time", food, new Vector2(40f, 20f)).gameObject.AddComponent<TMP_Text>();
        }
        m_foodBarRoot = StoreGui.NewRect("Food", health, new Vector2(20f, 140f));

        RectTransform stamina = StoreGui.NewRect("staminapanel", root, new Vector2(300f, 60f));
        m_staminaBar2Root = StoreGui.NewRect("Stamina2", stamina, new Vector2(200f, 20f));
        RectTransform mount = StoreGui.NewRect("MountStamina", stamina, new Vector2(200f, 20f));
        m_mountStaminaBar = mount.gameObject.AddComponent<GuiBar>();
        mount.gameObject.SetActive(false);

        RectTransform requirements = StoreGui.NewRect("requirements", root, new Vector2(300f, 60f));
        m_requirementItems = new GameObject[6];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            RectTransform row = StoreGui.NewRect("res" + i, requirements, new Vector2(50f, 60f));
            row.gameObject.AddComponent<UITooltip>();
            StoreGui.NewRect("res_icon", row, new Vector2(40f, 40f)).gameObject.AddComponent<Image>();
            StoreGui.NewRect("res_name", row, new Vector2(50f, 20f)).gameObject.AddComponent<TMP_Text>();
            StoreGui.NewRect("res_amount", row, new Vector2(50f, 20f)).gameObject.AddComponent<TMP_Text>();
            row.gameObject.SetActive(false);
            m_requirementItems[i] = row.gameObject;
        }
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
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            UpdateFood(player);
            UpdateStamina(player);
        }
    }

    private void UpdateFood(Player player)
    {
    }

    private void UpdateStamina(Player player)
    {
    }

    // Fills the requirement rows of the build menu for a piece; the stand-in has no rows to fill.
    public void SetupPieceInfo(Piece piece)
    {
    }

    public void StaminaBarEmptyFlash()
    {
    }

    // No radial menu is ever open in the stand-in.
    public static bool InRadial()
    {
        return false;
    }

    public static bool IsPieceSelectionVisible()
    {
        return false;
    }
}
