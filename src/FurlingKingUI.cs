using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim
{
    /// <summary>
    /// Crown + King/Queen label overlay. Lazily builds a small HUD node under the Hud's Canvas
    /// the first time the player qualifies, then toggles its visibility as the player becomes
    /// eligible/ineligible.
    /// </summary>
    public static class FurlingKingUI
    {
        private static GameObject _hudRoot;
        private static Image       _crownImage;
        private static Text        _titleText;

        // How often (seconds) the Tick recomputes visibility.
        private const float UPDATE_INTERVAL = 1f;
        private static float _timer = 0f;

        // -----------------------------
        // Patches
        // -----------------------------

        [HarmonyPatch(typeof(Hud), "Update")]
        public static class FurlingKingUI_Hud_Update_Patch
        {
            public static void Postfix(Hud __instance)
            {
                _timer += Time.deltaTime;
                if (_timer < UPDATE_INTERVAL) return;
                _timer = 0f;
                Tick(__instance);
            }
        }

        // -----------------------------
        // Per-tick logic
        // -----------------------------

        private static void Tick(Hud hud)
        {
            bool visible = ShouldShowKingStatus();

            if (!visible)
            {
                if (_hudRoot != null) _hudRoot.SetActive(false);
                return;
            }

            // Lazy-build the UI the first time we qualify.
            if (_hudRoot == null)
            {
                BuildUI(hud);
                if (_hudRoot == null) return;
            }

            _hudRoot.SetActive(true);

            // Keep the label in sync with the player's body model.
            if (_titleText != null && Player.m_localPlayer != null)
            {
                var ve = Player.m_localPlayer.GetComponent<VisEquipment>();
                int styleIndex = Traverse.Create(ve).Field("m_modelIndex").GetValue<int>();
                _titleText.text = styleIndex == 1 ? "Queen" : "King";
            }
        }

        /// <summary>
        /// True only when the player is in Furling form, progression state is at least 8, AND
        /// the player is standing in the Plains biome.
        /// </summary>
        private static bool ShouldShowKingStatus()
        {
            if (Player.m_localPlayer == null) return false;
            if (!FurlingRace.IsFurling()) return false;
            if (BossProgressionManager.GetCurrentProgressionState() < 8) return false;
            return Player.m_localPlayer.GetCurrentBiome() == Heightmap.Biome.Plains;
        }

        // -----------------------------
        // UI construction
        // -----------------------------

        private static void BuildUI(Hud hud)
        {
            // Try to grab the Midsummer Crown's icon via its prefab.
            Sprite iconSprite = null;
            var crownItemDrop = PrefabManager.Cache.GetPrefab<ItemDrop>("HelmetMidsummerCrown");
            if (crownItemDrop != null)
            {
                iconSprite = crownItemDrop.m_itemData.m_shared.m_icons.Length > 0
                    ? crownItemDrop.m_itemData.m_shared.m_icons[0]
                    : null;
            }

            // Parent under the Hud's Canvas; nothing is built if there is none.
            Canvas canvas = hud.GetComponentInChildren<Canvas>();
            if (canvas == null) return;

            _hudRoot = new GameObject("FurlingKingStatus", typeof(RectTransform));
            _hudRoot.transform.SetParent(canvas.transform, false);

            // Anchor to top-right corner.
            var rootRt = _hudRoot.GetComponent<RectTransform>();
            rootRt.anchorMin        = new Vector2(1f, 1f);
            rootRt.anchorMax        = new Vector2(1f, 1f);
            rootRt.pivot            = new Vector2(1f, 1f);
            rootRt.sizeDelta        = new Vector2(90f, 110f);
            rootRt.anchoredPosition = new Vector2(-10f, -10f);

            // Crown image
            var crownGo = new GameObject("CrownIcon", typeof(RectTransform), typeof(Image));
            crownGo.transform.SetParent(_hudRoot.transform, false);
            var crownRt = crownGo.GetComponent<RectTransform>();
            crownRt.anchorMin        = new Vector2(0.5f, 1f);
            crownRt.anchorMax        = new Vector2(0.5f, 1f);
            crownRt.pivot            = new Vector2(0.5f, 1f);
            crownRt.sizeDelta        = new Vector2(72f, 72f);
            crownRt.anchoredPosition = Vector2.zero;

            _crownImage = crownGo.GetComponent<Image>();
            _crownImage.preserveAspect = true;
            if (iconSprite != null)
                _crownImage.sprite = iconSprite;
            else
                _crownImage.color = new Color(1f, 0.9f, 0.2f, 1f); // gold fallback if icon missing

            // Title text below the crown
            var titleGo = new GameObject("TitleText", typeof(RectTransform), typeof(Text));
            titleGo.transform.SetParent(_hudRoot.transform, false);
            var titleRt = titleGo.GetComponent<RectTransform>();
            titleRt.anchorMin        = new Vector2(0f, 0f);
            titleRt.anchorMax        = new Vector2(1f, 0f);
            titleRt.pivot            = new Vector2(0.5f, 0f);
            titleRt.sizeDelta        = new Vector2(0f, 28f);
            titleRt.anchoredPosition = Vector2.zero;

            _titleText = titleGo.GetComponent<Text>();
            _titleText.text          = "King";
            _titleText.alignment     = TextAnchor.MiddleCenter;
            _titleText.fontSize      = 18;
            _titleText.fontStyle     = FontStyle.Bold;
            _titleText.color         = new Color(1f, 0.92f, 0.4f, 1f);
            _titleText.font          = Resources.GetBuiltinResource<Font>("Arial.ttf");

            _hudRoot.AddComponent<CanvasGroup>().alpha = 0.92f;
        }
    }
}
