/*
 * Builds a full-screen modal panel on Jotunn's front custom canvas, with a title, a status label
 * and five buttons, and blocks game input while the panel exists. The static panel field is the
 * only state: Show does nothing while it is set, Close destroys and clears it, and IsOpen reads
 * it. The progression buttons change BossProgressionManager.UsePersonalProgression, recompute race
 * state and then rewrite the status label in place through Refresh. AddLabel and AddButton parent
 * to the panel, so they work only after Show has assigned it.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RacesOfValheim
{
    // Minimal uGUI panel for the Race Menu Ward.
    public static class RaceMenuWardUI
    {
        /// <summary>
        /// Root of the open panel, null while closed; every label and button is its child, so
        /// destroying it removes them all.
        /// </summary>
        private static GameObject panel;

        public static bool IsOpen => panel != null;

        public static void Show()
        {
            // A second Show would leave the first panel orphaned and call BlockInput again, so an
            // open panel is left alone.
            if (panel != null) return;

            var gui = GUIManager.Instance;
            // The panel needs the front custom canvas as its parent; without it nothing could be
            // displayed.
            if (gui == null || GUIManager.CustomGUIFront == null)
            {
                Jotunn.Logger.LogWarning("GUIManager not ready; cannot open the Race Menu Ward.");
                return;
            }

            panel = new GameObject("RaceMenuWardPanel");
            panel.transform.SetParent(GUIManager.CustomGUIFront.transform, false);

            // Anchors 0..1 with zero offsets stretch the panel over its whole parent, so the 85%
            // opaque black background covers the screen.
            RectTransform rect = panel.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image background = panel.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.85f);

            AddLabel("Title", ModText.Get("rov_piece_racemenuward_name"), 46,
                new Vector2(0f, 230f), new Vector2(700f, 90f));
            // The child name "Status" is what Refresh looks up; renaming it here stops later
            // updates.
            AddLabel("Status", BuildStatusText(), 24,
                new Vector2(0f, 110f), new Vector2(900f, 160f));

            AddButton("WorldBtn", "Use World Progression", new Vector2(-170f, -20f),
                new Color(0.2f, 0.35f, 0.5f, 1f), delegate
                {
                    // Race state is recomputed after the flag changes and before the text is
                    // rebuilt, so the label shows the new choice.
                    BossProgressionManager.UsePersonalProgression = false;
                    RaceMenuWardBehavior.RefreshRaceState();
                    Refresh();
                });
            AddButton("PersonalBtn", "Use Personal Progression", new Vector2(170f, -20f),
                new Color(0.35f, 0.3f, 0.5f, 1f), delegate
                {
                    BossProgressionManager.UsePersonalProgression = true;
                    RaceMenuWardBehavior.RefreshRaceState();
                    Refresh();
                });
            AddButton("ResetRaceBtn", "Reset Race", new Vector2(-170f, -110f),
                new Color(0.5f, 0.25f, 0.2f, 1f), delegate
                {
                    // The panel and the input block are removed before the race reset runs.
                    Close();
                    RacesOfValheim.ResetRace();
                });
            AddButton("ResetProgressionBtn", "Reset Progression", new Vector2(170f, -110f),
                new Color(0.5f, 0.4f, 0.2f, 1f), delegate
                {
                    // The out value is discarded; the label is rebuilt from BossProgressionManager
                    // afterwards.
                    RacesOfValheim.ResetProgression(out _);
                    Refresh();
                });
            AddButton("CloseBtn", "Close", new Vector2(0f, -200f),
                new Color(0.3f, 0.3f, 0.3f, 1f), delegate { Close(); });

            // Paired with the unblock in Close, which only runs when a panel exists, so calls stay
            // balanced.
            GUIManager.BlockInput(true);
        }

        public static void Close()
        {
            if (panel == null) return;
            UnityEngine.Object.Destroy(panel);
            // Cleared right away so IsOpen is false and Show can open a new panel even before
            // Unity finishes destroying this one.
            panel = null;
            GUIManager.BlockInput(false);
        }

        private static void Refresh()
        {
            if (panel == null) return;
            // Finds the label by its child name; if it is missing, Refresh changes nothing.
            Transform statusTransform = panel.transform.Find("Status");
            if (statusTransform != null)
            {
                Text status = statusTransform.GetComponent<Text>();
                if (status != null) status.text = BuildStatusText();
            }
        }

        private static string BuildStatusText()
        {
            int world = BossProgressionManager.GetWorldProgressionState();
            int personal = BossProgressionManager.PersonalState;
            bool usingPersonal = BossProgressionManager.UsePersonalProgression;

            string worldText = string.Format("World: {0} ({1}/{2})",
                BossProgressionManager.GetBossNameForState(world), world, BossProgressionManager.MaxState);
            string personalText = string.Format("Personal: {0} ({1}/{2})",
                BossProgressionManager.GetBossNameForState(personal), personal, BossProgressionManager.MaxState);

            // The active source is wrapped in markers, e.g. with world progression selected at
            // state 3 the first line reads "> World: <boss name> (3/<MaxState>) <".
            if (usingPersonal)
                personalText = "> " + personalText + " <";
            else
                worldText = "> " + worldText + " <";

            return worldText + "\n" + personalText + "\n\nOffer a boss's relic to the ward to claim its tier for your personal progression.";
        }

        private static void AddLabel(string name, string content, int fontSize, Vector2 position, Vector2 size)
        {
            var labelObject = new GameObject(name);
            // Passing false keeps the label's layout relative to the panel; this throws if panel
            // is still null.
            labelObject.transform.SetParent(panel.transform, false);

            Text text = labelObject.AddComponent<Text>();
            text.font = GUIManager.Instance.AveriaSerifBold;
            text.text = content;
            text.fontSize = fontSize;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;

            // Text brings its own RectTransform, whose default centre anchors make the position an
            // offset from the panel's centre.
            RectTransform rect = labelObject.GetComponent<RectTransform>();
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        private static void AddButton(string name, string label, Vector2 position, Color colour, UnityEngine.Events.UnityAction onClick)
        {
            var buttonObject = new GameObject(name);
            buttonObject.transform.SetParent(panel.transform, false);

            // Buttons get a fixed 300x60 size, placed as an offset from the panel's centre.
            RectTransform rect = buttonObject.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(300f, 60f);
            rect.anchoredPosition = position;

            Image image = buttonObject.AddComponent<Image>();
            image.color = colour;

            Button button = buttonObject.AddComponent<Button>();
            // Targeting the image lets the Button tint it on hover and press.
            button.targetGraphic = image;
            button.onClick.AddListener(onClick);

            var textObject = new GameObject("Text");
            textObject.transform.SetParent(buttonObject.transform, false);

            Text text = textObject.AddComponent<Text>();
            text.font = GUIManager.Instance.AveriaSerifBold;
            text.text = label;
            text.fontSize = 22;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;

            RectTransform textRect = textObject.GetComponent<RectTransform>();
            // The caption stretches over the whole button so the centred text sits in its middle.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
        }
    }
}
