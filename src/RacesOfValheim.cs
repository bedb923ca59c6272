/*
 * Entry point of the mod and home of its race-choice flow. Awake binds every configuration
 * section, applies config sync, installs the Harmony patches and attaches the race components. It
 * waits until the vanilla prefabs exist before building mod assets, and it registers the console
 * commands. A full-screen menu of race buttons leads to a confirmation panel, and the OK button
 * runs one Select method. That method writes the race to the player's "Race" custom-data key and
 * mirrors it to the network object. ResetRace undoes forms, items, effects, skin colour and scale,
 * then reopens the same menu. The single raceSelectionMenu field limits the game to one open menu
 * and pairs GUIManager.BlockInput(true) in ShowRaceSelectionMenu with BlockInput(false) in
 * CloseRaceSelectionMenu.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;

namespace RacesOfValheim
{
    /// <summary>
    /// BepInEx plugin that requires Jotunn to load first. A single instance is exposed through the
    /// static Instance field, and the helpers called from elsewhere go through it.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class RacesOfValheim : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID serves as the BepInEx plugin id and as the Harmony instance id. ResetRace also
        /// uses it as the ModRegistry key when it lists this mod's status effects.
        /// </summary>
        public const string PluginGUID = "com.quatetra.racesofvalheim";
        public const string PluginName = "Races Of Valheim";
        public const string PluginVersion = "1.5.13";

        /// <summary>
        /// Named after the plugin GUID, so every patch that PatchAll applies belongs to this one
        /// Harmony id.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);
        /// <summary>
        /// Set in Awake. The static helpers ResetRace and RaceIcon read it and do nothing, or
        /// return null, while it is unset.
        /// </summary>
        public static RacesOfValheim Instance;
        /// <summary>
        /// Root object of the open race menu, or null when no menu is shown. ShowRaceSelectionMenu
        /// refuses to build a second menu while it is set, and CloseRaceSelectionMenu clears it.
        /// </summary>
        private GameObject raceSelectionMenu;

        /// <summary>
        /// Runs the setup in a fixed order: config binding, then sync, then patching, then the race
        /// components, then deferred asset creation, then console commands.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            // Each config section adds its entries to the shared Config file here, before
            // ConfigSync.Apply receives that file.
            AlfarConfig.Bind(Config);
            AlfarPowerConfig.Bind(Config);
            AlfarNexusConfig.Bind(Config);
            AswidConfig.Bind(Config);
            DraughConfig.Bind(Config);
            DvergarConfigManagement.Bind(Config);
            FenrirConfig.Bind(Config);
            FurlingConfig.Bind(Config);
            SkadiConfig.Bind(Config);
            SkeletonConfig.Bind(Config);
            SvermConfigManagement.Bind(Config);
            TrentaConfigManagement.Bind(Config);
            TrolConfig.Bind(Config);
            TrolNose.Bind(Config);
            WarVultureConfig.Bind(Config);
            TrolsHammerConfig.Bind(Config);
            ShrinkHammerConfig.Bind(Config);
            ButlerConfig.Bind(Config);
            RaceClawsConfig.Bind(Config);
            FactionsConfig.Bind(Config);
            DebugConfig.Bind(Config);
            // Called only after every section has been bound, so it sees the complete set of
            // entries.
            ConfigSync.Apply(Config);

            // Applies the Harmony patch classes found in this assembly, under the GUID-named
            // Harmony instance.
            harmony.PatchAll();

            // The race behaviours live as components on the plugin's own GameObject.
            // CreateAllModAssets later reaches them through each class's static Instance.
            base.gameObject.AddComponent<FenrirRace>();
            base.gameObject.AddComponent<SkadiRace>();
            base.gameObject.AddComponent<SkeletonRace>();
            base.gameObject.AddComponent<AswidRace>();
            base.gameObject.AddComponent<FurlingRace>();
            base.gameObject.AddComponent<TrolRace>();
            base.gameObject.AddComponent<DraughRace>();
            base.gameObject.AddComponent<DvergarRace>();
            base.gameObject.AddComponent<TrentaRace>();
            base.gameObject.AddComponent<SvermRace>();
            base.gameObject.AddComponent<RaceCaveBuilding>();

            // Asset creation has to wait for the vanilla prefabs. CreateAllModAssets unsubscribes
            // itself, so it runs once per subscription.
            PrefabManager.OnVanillaPrefabsAvailable += CreateAllModAssets;

            // Each command object is registered with Jotunn's console once, at startup.
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new ResetRaceCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new CheckProgressionCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new IncreaseProgressionCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new ResetProgressionCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new DumpDvergerCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new DumpElderCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new DumpGammelCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new FenrirPackSpawnCommand());

            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new DumpPotionsCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new ListPrefabsCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new DumpAnimCommand());

            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new EvilLaughCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new TrolPoseCommand());
            // One command class is registered twice under different command names, each paired
            // with a different sound set.
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new TrolSoundCommand("trolsdeath", TrolSounds.Death));
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new TrolSoundCommand("trolsbuilding", TrolSounds.Building));

            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new AlfarStatusCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new AlfarResetCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new AlfarEitrCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new AlfarHpCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new AlfarProbeCommand());
        }

        /// <summary>
        /// Returns the local player to an unraced state and then reopens the race menu. It does
        /// nothing when there is no local player. Each step that removes something adds a label to
        /// removedRace, and the list becomes the summary logged at the end.
        /// </summary>
        public static void ResetRace()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            // Collects a label for every form or status effect actually removed. An empty list
            // produces the "Nothing race-specific" message.
            List<string> removedRace = new List<string>();

            // Undo any active race form first.
            if (AswidRace.Instance != null && AswidRace.Instance.HardResetForReset())
                removedRace.Add("form: Aswid bat/mist");
            if (FenrirRace.Instance != null && FenrirRace.Instance.HardResetForReset())
                removedRace.Add("form: Fenrir");
            if (SkadiRace.Instance != null && SkadiRace.Instance.HardResetForReset())
                removedRace.Add("form: Skadi drake");
            if (TrolRace.Instance != null && TrolRace.Instance.HardResetForReset())
                removedRace.Add("form: Trol True Form");
            // Unlike the component-based forms above, this form and the Sverm one are reset
            // through static methods that take the player directly.
            if (TrentaMuspell.HardResetForReset(localPlayer))
                removedRace.Add("form: Trenta Muspell");
            if (SvermRavagerForm.HardResetForReset(localPlayer))
                removedRace.Add("form: Sverm Ravager");

            // Race claw items are not tied to a status effect, so strip them explicitly.
            RemovePermanentRaceEquipment(localPlayer);

            // Clear the race itself.
            localPlayer.m_customData.Remove("Race");
            // Dictionary removal on a missing key is a no-op, so both removals are harmless when
            // no race was ever picked.
            localPlayer.m_customData.Remove("FenrirCurse_Active");

            // Restore the original skin colour if a race recoloured it (Aswid, Furling, Trol,
            // Draugh); harmless when the key was never saved.
            if (localPlayer.m_customData.ContainsKey("OriginalSkinColor_X"))
            {
                // The Y and Z keys are read without checks. Every Select method that saves a
                // colour writes X, Y and Z together. The keys stay in custom data after the
                // restore, so a later recolour keeps this first saved colour.
                float originalR = float.Parse(localPlayer.m_customData["OriginalSkinColor_X"]);
                float originalG = float.Parse(localPlayer.m_customData["OriginalSkinColor_Y"]);
                float originalB = float.Parse(localPlayer.m_customData["OriginalSkinColor_Z"]);
                Vector3 originalColor = new Vector3(originalR, originalG, originalB);

                VisEquipment playerVisEquipment = localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    // SetSkinColor is called through Traverse. UpdateColors is then found by
                    // reflection with non-public binding, and the null-conditional Invoke skips it
                    // if the method is not found.
                    Traverse.Create(playerVisEquipment).Method("SetSkinColor", new object[] { originalColor }).GetValue();
                    playerVisEquipment.GetType().GetMethod("UpdateColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }
            }

            // Remove every status effect registered by this mod that is still active.
            SEMan se = localPlayer.GetSEMan();
            // The ModRegistry lists every status effect this GUID registered. A null entry or a
            // null asset is skipped.
            foreach (CustomStatusEffect customSe in ModRegistry.GetStatusEffects(PluginGUID))
            {
                StatusEffect seAsset = customSe?.StatusEffect;
                if (seAsset == null) continue;
                // Status effects are keyed by the stable hash of their asset name, the same hash
                // the Select methods pass to AddStatusEffect.
                int seHash = seAsset.name.GetStableHashCode();
                if (se.HaveStatusEffect(seHash))
                {
                    // Only effects the player actually has are removed and reported, so the
                    // summary never lists an effect that was absent.
                    se.RemoveStatusEffect(seHash, true);
                    removedRace.Add(seAsset.name);
                }
            }

            // Also clear a lingering Cold effect.
            localPlayer.GetSEMan().RemoveStatusEffect("Cold".GetStableHashCode(), false);

            // Remove permanent Furling burning
            FurlingFireAbility.RemovePermanentBurning(localPlayer);

            // The network mirror is set to "Human", while the local "Race" key was removed above.
            // Any code reading the ZDO value therefore sees an explicit human race. The write is
            // skipped when the view has no valid ZDO.
            ZNetView nview = localPlayer.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                nview.GetZDO().Set("RacesOfValheim_Race", "Human");
            }

            // Runs after the race key and the ZDO value have been reset, so the player is treated
            // as human when foreign-race items are purged.
            RaceItemCleanup.PurgeForeignRaceItems(localPlayer);

            // Ensure the player model is restored to standard 1.0 scale
            localPlayer.transform.localScale = Vector3.one;

            // Safeguard the visual child transform (in case any race-specific scale tampering occurred)
            GameObject playerVisual = Traverse.Create(localPlayer).Field("m_visual").GetValue<GameObject>();
            if (playerVisual != null)
            {
                playerVisual.transform.localScale = Vector3.one;
            }

            // Example: if only the Fenrir form and one effect named SE_FenrirCurse were removed,
            // the message reads "[ResetRace] Removed: form: Fenrir, SE_FenrirCurse".
            var msg = removedRace.Count == 0
                ? "[ResetRace] Nothing race-specific was left on the player."
                : "[ResetRace] Removed: " + string.Join(", ", removedRace);
            Jotunn.Logger.LogInfo(msg);
            // The message goes to the log in every case. It is printed in the in-game console only
            // when one exists.
            if (Console.instance != null)
            {
                Console.instance.Print(msg);
            }

            // Reopening the menu makes the player choose again. ShowRaceSelectionMenu returns
            // early if a menu is already open.
            if (Instance != null)
            {
                Instance.ShowRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Clears the debug override and any personal boss-progression state, reports the
        /// current progression state to the local player and refreshes their equipment.
        /// </summary>
        public static int ResetProgression(out string summary)
        {
            // A DebugState of -1 means no debug override is set. The old value is recorded before
            // being cleared so the summary can say an override was removed.
            bool debugOverrideActive = BossProgressionManager.DebugState != -1;
            BossProgressionManager.DebugState = -1;

            bool clearedPersonal = false;
            // Personal state is cleared only when personal progression is on and state exists.
            // clearedPersonal selects the message below.
            if (BossProgressionManager.UsePersonalProgression && BossProgressionManager.HasPersonalState)
            {
                BossProgressionManager.ClearPersonalState();
                clearedPersonal = true;
            }

            // Read after both clears, so the reported state is the one that now applies, world or
            // personal.
            int progressionState = BossProgressionManager.GetCurrentProgressionState();
            string defeatedToken = BossProgressionManager.GetBossTokenForState(progressionState);
            const int maxState = BossProgressionManager.MaxState;
            // Three message cases. Personal state cleared gives the boss token, the state and the
            // maximum. Personal mode with nothing stored gives the state and the maximum. World
            // mode gives the token, the state and the maximum.
            if (clearedPersonal)
                summary = ModText.Get("rov_msg_core_progression_reset", defeatedToken, progressionState, maxState);
            else if (BossProgressionManager.UsePersonalProgression)
                summary = ModText.Get("rov_msg_core_nothing_reset_personal", progressionState, maxState);
            else
                summary = ModText.Get("rov_msg_core_nothing_reset_world", defeatedToken, progressionState, maxState);
            // Example: with DebugState 3 before the call, the chosen message gets the
            // override-cleared sentence appended.
            if (debugOverrideActive)
                summary += " " + ModText.Get("rov_msg_core_debug_override_cleared");

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                localPlayer.Message(MessageHud.MessageType.Center, summary);
                // Re-runs the player's private SetupEquipment after the state change, so equipped
                // gear is set up again under the current progression. The return value is
                // discarded.
                _ = Traverse.Create(localPlayer).Method("SetupEquipment").GetValue();
            }
            // Returns the progression state read after the resets, the same value shown in the
            // summary.
            return progressionState;
        }

        /// <summary>
        /// Removes race claw items and Sverm claws from the player's inventory, unequipping
        /// them first, so the ResetRace teardown is complete.
        /// </summary>
        private static void RemovePermanentRaceEquipment(Player player)
        {
            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null) return;

            // Iterates over an array copy because RemoveItem changes the inventory's list.
            // Removing from a List while enumerating it directly throws an exception.
            foreach (ItemDrop.ItemData item in playerInventory.GetAllItems().ToArray())
            {
                // An item is race equipment if some RaceClawSet claims it or if it is a Sverm
                // claw.
                if (RaceClawSet.SetOwning(item) != null || SvermClawSlot.IsClaws(item))
                {
                    // The item is unequipped before removal, without equip effects, so it is not
                    // left in an equipped slot after leaving the inventory.
                    if (player.IsItemEquiped(item)) player.UnequipItem(item, triggerEquipEffects: false);
                    playerInventory.RemoveItem(item);
                }
            }
        }

        /// <summary>
        /// Builds all race assets and mod items once the vanilla prefabs exist.
        /// </summary>
        private void CreateAllModAssets()
        {
            // Unsubscribes first, so a later firing of the event does not register everything a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAllModAssets;
            RaceMenuWard.Register();
            // Each race Instance must be non-null here. A null one throws, and every registration
            // after it is skipped.
            FenrirRace.Instance.CreateModAssets();
            SkadiRace.Instance.CreateModAssets();
            SkeletonRace.Instance.CreateModAssets();
            AswidRace.Instance.CreateModAssets();
            FurlingRace.Instance.CreateModAssets();
            TrolRace.Instance.CreateModAssets();
            DraughRace.Instance.CreateModAssets();
            DvergarRace.Instance.CreateModAssets();
            TrentaRace.Instance.CreateModAssets();
            SvermRace.Instance.CreateModAssets();
            // Alfar is the only race here handled through a static method rather than a component
            // Instance.
            AlfarRace.CreateModAssets();
            WarVultureItem.Register();
            TrolsHammerItem.Register();
            ShrinkHammerItem.Register();
            BoneServant.Register();
        }

        /// <summary>
        /// Builds the two-panel race menu from scratch each time it opens. The selection grid and
        /// the confirmation view share one root object, and the Back and OK buttons switch between
        /// the panels.
        /// </summary>
        public void ShowRaceSelectionMenu()
        {
            // Only one menu at a time.
            if (raceSelectionMenu != null) return;
            // Without the Jotunn front GUI canvas there is nowhere to parent the menu. A warning
            // is logged, and input is left unblocked.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) { Jotunn.Logger.LogWarning("GUIManager.CustomGUIFront is null, cannot show race menu."); return; }

            raceSelectionMenu = new GameObject("RaceSelectionMenu");
            // Passing false for worldPositionStays keeps the local layout values set below,
            // instead of keeping world coordinates.
            raceSelectionMenu.transform.SetParent(GUIManager.CustomGUIFront.transform, false);

            // Anchors at 0,0 and 1,1 with zero offsets stretch the root over the whole canvas.
            RectTransform menuRect = raceSelectionMenu.AddComponent<RectTransform>();
            menuRect.anchorMin = new Vector2(0, 0);
            menuRect.anchorMax = new Vector2(1, 1);
            menuRect.offsetMin = Vector2.zero;
            menuRect.offsetMax = Vector2.zero;

            // A dark backdrop that is nearly opaque, with alpha 0.9, drawn over the game view
            // behind the panels.
            Image menuBackground = raceSelectionMenu.AddComponent<Image>();
            menuBackground.color = new Color(0, 0, 0, 0.9f);

            // Create Panels
            var selectionPanel = new GameObject("SelectionPanel");
            selectionPanel.transform.SetParent(raceSelectionMenu.transform, false);
            RectTransform selPanelRect = selectionPanel.AddComponent<RectTransform>();
            selPanelRect.anchorMin = Vector2.zero; selPanelRect.anchorMax = Vector2.one;
            selPanelRect.offsetMin = Vector2.zero; selPanelRect.offsetMax = Vector2.zero;

            // Starts hidden. A race button click switches to it, and Back switches back to the
            // selection panel.
            var confirmationPanel = new GameObject("ConfirmationPanel");
            confirmationPanel.transform.SetParent(raceSelectionMenu.transform, false);
            RectTransform confPanelRect = confirmationPanel.AddComponent<RectTransform>();
            confPanelRect.anchorMin = Vector2.zero; confPanelRect.anchorMax = Vector2.one;
            confPanelRect.offsetMin = Vector2.zero; confPanelRect.offsetMax = Vector2.zero;
            confirmationPanel.SetActive(false);

            // Title Text
            GameObject titleObj = new GameObject("Title");
            titleObj.transform.SetParent(selectionPanel.transform, false);
            Text titleText = titleObj.AddComponent<Text>();
            titleText.font = GUIManager.Instance.AveriaSerifBold;
            titleText.text = ModText.Get("rov_menu_choose_race");
            titleText.fontSize = 50;
            titleText.alignment = TextAnchor.MiddleCenter;
            titleText.color = Color.white;
            // Adding a UI Text also adds a RectTransform, so GetComponent finds one here without
            // an explicit AddComponent.
            RectTransform titleRect = titleObj.GetComponent<RectTransform>();
            // Positions are relative to the panel centre. The title sits 200 units above centre,
            // above the top row of buttons at y 100.
            titleRect.anchoredPosition = new Vector2(0, 200); titleRect.sizeDelta = new Vector2(600, 100);

            // Confirmation UI
            GameObject confTitleObj = new GameObject("ConfTitle");
            confTitleObj.transform.SetParent(confirmationPanel.transform, false);
            Text confTitleText = confTitleObj.AddComponent<Text>();
            confTitleText.font = GUIManager.Instance.AveriaSerifBold;
            confTitleText.fontSize = 50; confTitleText.alignment = TextAnchor.MiddleCenter; confTitleText.color = Color.white;
            RectTransform cTitleRect = confTitleObj.GetComponent<RectTransform>();
            // The title and description text are filled in when a race button is clicked, not
            // here.
            cTitleRect.anchoredPosition = new Vector2(0, 150); cTitleRect.sizeDelta = new Vector2(600, 100);

            GameObject confDescObj = new GameObject("ConfDesc");
            confDescObj.transform.SetParent(confirmationPanel.transform, false);
            Text confDescText = confDescObj.AddComponent<Text>();
            confDescText.font = GUIManager.Instance.AveriaSerifBold;
            confDescText.fontSize = 24; confDescText.alignment = TextAnchor.MiddleCenter; confDescText.color = Color.white;
            RectTransform cDescRect = confDescObj.GetComponent<RectTransform>();
            cDescRect.anchoredPosition = new Vector2(0, 0); cDescRect.sizeDelta = new Vector2(800, 200);

            GameObject btnOkObj = new GameObject("OkButton");
            btnOkObj.transform.SetParent(confirmationPanel.transform, false);
            RectTransform btnOkRect = btnOkObj.AddComponent<RectTransform>();
            // OK sits right of centre and Back left of centre, mirrored at x ±120 on the same row,
            // 150 units below centre.
            btnOkRect.sizeDelta = new Vector2(200, 60); btnOkRect.anchoredPosition = new Vector2(120, -150);
            // The OK button has no listener yet. Each race click replaces its listener with that
            // race's Select method.
            Image btnOkImg = btnOkObj.AddComponent<Image>(); btnOkImg.color = new Color(0.2f, 0.5f, 0.2f, 1f);
            Button btnOk = btnOkObj.AddComponent<Button>();
            GameObject textOk = new GameObject("Text"); textOk.transform.SetParent(btnOkObj.transform, false);
            Text txtOk = textOk.AddComponent<Text>(); txtOk.font = GUIManager.Instance.AveriaSerifBold; txtOk.text = ModText.Get("rov_menu_ok"); txtOk.fontSize = 24; txtOk.alignment = TextAnchor.MiddleCenter; txtOk.color = Color.white;
            // The label stretches over the whole button, so the centred text fills the button
            // face.
            RectTransform trOk = textOk.GetComponent<RectTransform>(); trOk.anchorMin = Vector2.zero; trOk.anchorMax = Vector2.one; trOk.offsetMin = Vector2.zero; trOk.offsetMax = Vector2.zero;

            GameObject btnBackObj = new GameObject("BackButton");
            btnBackObj.transform.SetParent(confirmationPanel.transform, false);
            RectTransform btnBackRect = btnBackObj.AddComponent<RectTransform>();
            btnBackRect.sizeDelta = new Vector2(200, 60); btnBackRect.anchoredPosition = new Vector2(-120, -150);
            Image btnBackImg = btnBackObj.AddComponent<Image>(); btnBackImg.color = new Color(0.5f, 0.2f, 0.2f, 1f);
            Button btnBack = btnBackObj.AddComponent<Button>();
            // Back only swaps panel visibility. The OK listener set by the last race click stays
            // until the next click replaces it.
            btnBack.onClick.AddListener(delegate { confirmationPanel.SetActive(false); selectionPanel.SetActive(true); });
            GameObject textBack = new GameObject("Text"); textBack.transform.SetParent(btnBackObj.transform, false);
            Text txtBack = textBack.AddComponent<Text>(); txtBack.font = GUIManager.Instance.AveriaSerifBold; txtBack.text = ModText.Get("rov_menu_back"); txtBack.fontSize = 24; txtBack.alignment = TextAnchor.MiddleCenter; txtBack.color = Color.white;
            RectTransform trBack = textBack.GetComponent<RectTransform>(); trBack.anchorMin = Vector2.zero; trBack.anchorMax = Vector2.one; trBack.offsetMin = Vector2.zero; trBack.offsetMax = Vector2.zero;

            // Helper that adds one grid button. Its click handler fills the confirmation texts for
            // that race and points OK at onConfirm. descArgs are passed to the localized
            // description as format arguments.
            Action<string, Vector2, Sprite, UnityAction, object[]> createRace = delegate(string raceId, Vector2 pos, Sprite icon, UnityAction onConfirm, object[] descArgs)
            {
                string name = ModText.RaceName(raceId);
                CreateRaceButton(raceId, name, pos, icon, selectionPanel.transform, delegate
                {
                    selectionPanel.SetActive(false);
                    confirmationPanel.SetActive(true);
                    confTitleText.text = name;
                    confDescText.text = ModText.RaceDescription(raceId, descArgs);
                    // Clearing the listeners first means OK runs only the most recently viewed
                    // race, even after several Back and forth visits.
                    btnOk.onClick.RemoveAllListeners();
                    btnOk.onClick.AddListener(onConfirm);
                });
            };

            // First row
            createRace("Human", new Vector2(-450, 100), GetHumanIcon(), delegate { SelectHuman(); }, new object[0]);
            // Buttons are 250 by 80. Column centres 300 apart leave 50-unit gaps, and row centres
            // 120 apart, at 100, -20 and -140, leave 40-unit gaps.
            createRace("Fenrir",   new Vector2(-150, 100), GetFenrirIcon(),   delegate { SelectFenrir(); },   new object[0]);
            createRace("Skadi",    new Vector2(150,  100), GetSkadiIcon(),    delegate { SelectSkadi(); },    new object[0]);
            createRace("Skeleton", new Vector2(450,  100), GetSkeletonIcon(), delegate { SelectSkeleton(); }, new object[0]);
            
            // Second row
            createRace("Aswid",   new Vector2(-450,    -20), GetAswidIcon(),   delegate { SelectAswid(); },   new object[0]);
            createRace("Furling", new Vector2(-150,    -20), GetFurlingIcon(), delegate { SelectFurling(); }, new object[0]);
            // The Trol description receives the fire weakness as a whole percentage. Example: a
            // multiplier of 1.5 gives (1.5 - 1) * 100 = 50, formatted as "50".
            createRace("Trol",    new Vector2(150,     -20), GetTrolIcon(),    delegate { SelectTrol(); },    new object[] { ((TrolConfig.FireWeaknessMultiplier.Value - 1f) * 100f).ToString("0") });
            createRace("Draugh",  new Vector2(450,     -20), GetDraughIcon(),  delegate { SelectDraugh(); },  new object[0]);

            // Third row
            createRace("Dvergar", new Vector2(-450,    -140), GetDvergarIcon(), delegate { SelectDvergar(); }, new object[0]);
            createRace("Trenta",  new Vector2(-150,    -140), GetTrentaIcon(),  delegate { SelectTrenta(); },  new object[0]);
            createRace("Sverm",   new Vector2(150,     -140), GetSvermIcon(),   delegate { SelectSverm(); },   new object[0]);

            // Blocks game input while the menu is open. CloseRaceSelectionMenu releases the block.
            GUIManager.BlockInput(true);
        }

        /// <summary>
        /// Maps a race id to the same sprite its menu button uses. It returns null when the plugin
        /// is not yet set up or the id is null or empty.
        /// </summary>
        public static Sprite RaceIcon(string race)
        {
            if (Instance == null || string.IsNullOrEmpty(race)) return null;
            switch (race)
            {
                case "Fenrir":   return Instance.GetFenrirIcon();
                case "Skadi":    return Instance.GetSkadiIcon();
                case "Skeleton": return Instance.GetSkeletonIcon();
                case "Aswid":    return Instance.GetAswidIcon();
                case "Furling":  return Instance.GetFurlingIcon();
                case "Trol":     return Instance.GetTrolIcon();
                case "Draugh":   return Instance.GetDraughIcon();
                case "Dvergar":  return Instance.GetDvergarIcon();
                case "Trenta":   return Instance.GetTrentaIcon();
                case "Sverm":    return Instance.GetSvermIcon();
                // Any other id, including "Human" or an unknown name, falls back to the human
                // icon.
                default:         return Instance.GetHumanIcon();
            }
        }

        /// <summary>
        /// Each icon getter looks up a vanilla item prefab in Jotunn's cache and returns the first
        /// icon of that item. It returns null when the prefab is missing or has no icons, and the
        /// button then shows text only.
        /// </summary>
        private Sprite GetHumanIcon()
        {
            // GetPrefab<ItemDrop> returns the component. The code takes its GameObject and fetches
            // the ItemDrop again before reading the icon.
            var clubObj = PrefabManager.Cache.GetPrefab<ItemDrop>("Club")?.gameObject;
            if (clubObj != null)
            {
                ItemDrop itemDrop = clubObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Same lookup pattern, using the fenring trophy.
        /// </summary>
        private Sprite GetFenrirIcon()
        {
            var trophyFenringObj = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyFenring")?.gameObject;
            if (trophyFenringObj != null)
            {
                ItemDrop itemDrop = trophyFenringObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Same lookup pattern, using the hatchling trophy.
        /// </summary>
        private Sprite GetSkadiIcon()
        {
            var trophyHatchlingObj = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyHatchling")?.gameObject;
            if (trophyHatchlingObj != null)
            {
                ItemDrop itemDrop = trophyHatchlingObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Same lookup pattern, using the skeleton trophy.
        /// </summary>
        private Sprite GetSkeletonIcon()
        {
            var trophySkeletonObj = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophySkeleton")?.gameObject;
            if (trophySkeletonObj != null)
            {
                ItemDrop itemDrop = trophySkeletonObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Same lookup pattern, using the wraith trophy.
        /// </summary>
        private Sprite GetAswidIcon()
        {
            var trophyWraithObj = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyWraith")?.gameObject;
            if (trophyWraithObj != null)
            {
                ItemDrop itemDrop = trophyWraithObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Creates one 250 by 80 button under the given parent. It is named from the race id,
        /// labelled, and optionally given an icon on its left.
        /// </summary>
        private void CreateRaceButton(string raceId, string label, Vector2 position, Sprite iconSprite, Transform parentTransform, UnityAction onClick)
        {
            GameObject btn = new GameObject(raceId + "Button");
            btn.transform.SetParent(parentTransform, false);

            RectTransform btnRect = btn.AddComponent<RectTransform>();
            btnRect.sizeDelta = new Vector2(250, 80);
            btnRect.anchoredPosition = position;

            Image btnImage = btn.AddComponent<Image>();
            btnImage.color = new Color(0.2f, 0.2f, 0.2f, 1);

            Button buttonComponent = btn.AddComponent<Button>();
            // The click handler is set once at creation. For race buttons it opens the
            // confirmation panel rather than applying a race.
            buttonComponent.onClick.AddListener(onClick);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(btn.transform, false);

            Text textComponent = textObj.AddComponent<Text>();
            textComponent.font = GUIManager.Instance.AveriaSerifBold;
            textComponent.text = label;
            textComponent.fontSize = 30;
            textComponent.alignment = TextAnchor.MiddleCenter;
            textComponent.color = Color.white;

            RectTransform textRect = textObj.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            // With no sprite, the label stays centred across the full button.
            if (iconSprite != null)
            {
                GameObject iconObj = new GameObject("Icon");
                iconObj.transform.SetParent(btn.transform, false);

                Image iconImg = iconObj.AddComponent<Image>();
                iconImg.sprite = iconSprite;

                RectTransform iconRect = iconObj.GetComponent<RectTransform>();
                iconRect.sizeDelta = new Vector2(60, 60);
                // The icon is centred 70 units left of the button centre, spanning -100 to -40
                // inside a button whose left edge is at -125.
                iconRect.anchoredPosition = new Vector2(-70, 0); // Icon on the left

                // Adjust text to the right
                textComponent.alignment = TextAnchor.MiddleRight;
                // Right-aligned text ending 30 units short of the right edge, at x 95, keeps the
                // label clear of the icon on the left.
                textRect.offsetMax = new Vector2(-30, 0);
            }
        }

        /// <summary>
        /// Records the human choice locally and on the network object, then closes the menu. With
        /// no local player it only closes the menu.
        /// </summary>
        private void SelectHuman()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Human";
                // Mirror the chosen race on the player's network object.
                var humanNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (humanNet != null && humanNet.IsValid())
                {
                    // The ZDO key matches the one ResetRace writes, so other code can read the
                    // race from the synced object.
                    humanNet.GetZDO().Set("RacesOfValheim_Race", "Human");
                }
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_remain_human"));
            }
            CloseRaceSelectionMenu();
        }

        /// <summary>
        /// Sets the race and the curse flag, then applies the curse effect. ResetRace removes both
        /// the flag and the effect.
        /// </summary>
        private void SelectFenrir()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Fenrir";
                var fenrirNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (fenrirNet != null && fenrirNet.IsValid())
                {
                    fenrirNet.GetZDO().Set("RacesOfValheim_Race", "Fenrir");
                }
                // This flag is stored as the string "true", and ResetRace removes the key.
                Player.m_localPlayer.m_customData["FenrirCurse_Active"] = "true";
                // Adds the effect by the stable hash of its name. The second argument asks for the
                // effect timer to be reset if the player already has it.
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_FenrirCurse".GetStableHashCode(), true);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_fenrir"));
            }
            CloseRaceSelectionMenu();
        }

        /// <summary>
        /// Sets the race, then asks VisEquipment to recompute colours. No skin colour is saved
        /// here.
        /// </summary>
        private void SelectSkadi()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Skadi";
                var skadiNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (skadiNet != null && skadiNet.IsValid())
                {
                    skadiNet.GetZDO().Set("RacesOfValheim_Race", "Skadi");
                }
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_skadi"));

                // Trigger skin color update by calling UpdateColors
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    // Re-applies the colours through reflection, since UpdateColors may be
                    // non-public. If the method is not found, nothing happens.
                    playerVisEquipment.GetType().GetMethod("UpdateColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }
            }
            CloseRaceSelectionMenu();
        }

        /// <summary>
        /// Sets the race, applies the skeleton stats effect and refreshes colours. The menu closes
        /// only inside the player check.
        /// </summary>
        private void SelectSkeleton()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Skeleton";
                var skelNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (skelNet != null && skelNet.IsValid())
                {
                    skelNet.GetZDO().Set("RacesOfValheim_Race", "Skeleton");
                }
                // The stats effect is added by name hash. ResetRace removes it through the
                // registry loop if this mod registered it.
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_SkeletonStats".GetStableHashCode(), true);

                // Trigger skin color update by calling UpdateColors
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    playerVisEquipment.GetType().GetMethod("UpdateColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_skeleton"));
                CloseRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Sets the race, saves the current skin colour if none is saved yet, then applies a new
        /// colour.
        /// </summary>
        private void SelectAswid()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Aswid";
                var aswidNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (aswidNet != null && aswidNet.IsValid())
                {
                    aswidNet.GetZDO().Set("RacesOfValheim_Race", "Aswid");
                }

                // Change skin color to pure white and store original color as fallback
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    // 1. Store original color as fallback
                    if (!Player.m_localPlayer.m_customData.ContainsKey("OriginalSkinColor_X"))
                    {
                        // The colour is read from the private m_skinColor field. Each component is
                        // stored as a string that ResetRace later parses with float.Parse.
                        Vector3 originalColor = Traverse.Create(playerVisEquipment).Field("m_skinColor").GetValue<Vector3>();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_X"] = originalColor.x.ToString();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_Y"] = originalColor.y.ToString();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_Z"] = originalColor.z.ToString();
                    }

                    // 2. Set the player's skin color to pure white
                    Traverse.Create(playerVisEquipment).Method("SetSkinColor", new object[] { new Vector3(1f, 1f, 1f) }).GetValue();
                    // UpdateColors pushes the colour just set onto the model.
                    playerVisEquipment.GetType().GetMethod("UpdateColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_aswid"));
                CloseRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Same save-then-recolour steps as Aswid, with a different target colour.
        /// </summary>
        private void SelectFurling()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Furling";
                var furlingNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (furlingNet != null && furlingNet.IsValid())
                {
                    furlingNet.GetZDO().Set("RacesOfValheim_Race", "Furling");
                }

                // Change skin color to a subtle forest green and store original color as fallback
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    // 1. Store original color as fallback
                    if (!Player.m_localPlayer.m_customData.ContainsKey("OriginalSkinColor_X"))
                    {
                        // Saved only when no X key exists. Switching from one recolouring race to
                        // another keeps the colour saved the first time.
                        Vector3 originalColor = Traverse.Create(playerVisEquipment).Field("m_skinColor").GetValue<Vector3>();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_X"] = originalColor.x.ToString();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_Y"] = originalColor.y.ToString();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_Z"] = originalColor.z.ToString();
                    }

                    // 2. Set the player's skin color to forest green
                    Traverse.Create(playerVisEquipment).Method("SetSkinColor", new object[] { new Vector3(0.3f, 0.8f, 0.3f) }).GetValue();
                    playerVisEquipment.GetType().GetMethod("UpdateColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_furling"));
                CloseRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Icon from the goblin trophy, with no fallback item.
        /// </summary>
        private Sprite GetFurlingIcon()
        {
            var trophyGoblinObj = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyGoblin")?.gameObject;
            if (trophyGoblinObj != null)
            {
                ItemDrop itemDrop = trophyGoblinObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Same save-then-recolour steps as Aswid, with the Trol target colour.
        /// </summary>
        private void SelectTrol()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Trol";
                var trolNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (trolNet != null && trolNet.IsValid())
                {
                    trolNet.GetZDO().Set("RacesOfValheim_Race", "Trol");
                }

                // Change skin color to a deep teal blue and store original color as fallback
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    // 1. Store original color as fallback
                    if (!Player.m_localPlayer.m_customData.ContainsKey("OriginalSkinColor_X"))
                    {
                        Vector3 originalColor = Traverse.Create(playerVisEquipment).Field("m_skinColor").GetValue<Vector3>();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_X"] = originalColor.x.ToString();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_Y"] = originalColor.y.ToString();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_Z"] = originalColor.z.ToString();
                    }

                    // 2. Set the player's skin color to deep teal blue (mossy blue-grey)
                    Traverse.Create(playerVisEquipment).Method("SetSkinColor", new object[] { new Vector3(0.1f, 0.6f, 0.7f) }).GetValue();
                    // Applies the new colour right after SetSkinColor, so the model updates before
                    // the confirmation message.
                    playerVisEquipment.GetType().GetMethod("UpdateColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_trol"));
                CloseRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Tries the frost troll trophy first and falls back to the forest troll trophy when the
        /// first is not in the cache.
        /// </summary>
        private Sprite GetTrolIcon()
        {
            var trophyFrostTrollObj = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyFrostTroll")?.gameObject;
            // The fallback is tried only when the first lookup gave null.
            if (trophyFrostTrollObj == null) trophyFrostTrollObj = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyForestTroll")?.gameObject;
            if (trophyFrostTrollObj != null)
            {
                ItemDrop itemDrop = trophyFrostTrollObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Same save-then-recolour steps as Aswid, with the Draugh target colour.
        /// </summary>
        private void SelectDraugh()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Draugh";
                var draughNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (draughNet != null && draughNet.IsValid())
                {
                    draughNet.GetZDO().Set("RacesOfValheim_Race", "Draugh");
                }

                // Change skin color to sick, pale, rotting green-grey and store original color as fallback
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    // 1. Store original color as fallback
                    if (!Player.m_localPlayer.m_customData.ContainsKey("OriginalSkinColor_X"))
                    {
                        Vector3 originalColor = Traverse.Create(playerVisEquipment).Field("m_skinColor").GetValue<Vector3>();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_X"] = originalColor.x.ToString();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_Y"] = originalColor.y.ToString();
                        Player.m_localPlayer.m_customData["OriginalSkinColor_Z"] = originalColor.z.ToString();
                    }

                    // 2. Set the player's skin color to pale undergrowth green
                    Traverse.Create(playerVisEquipment).Method("SetSkinColor", new object[] { new Vector3(0.25f, 0.4f, 0.28f) }).GetValue();
                    playerVisEquipment.GetType().GetMethod("UpdateColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_draugh"));
                CloseRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Icon from the draugr trophy, with no fallback item.
        /// </summary>
        private Sprite GetDraughIcon()
        {
            var trophyDraughObj = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyDraugr")?.gameObject;
            if (trophyDraughObj != null)
            {
                ItemDrop itemDrop = trophyDraughObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Sets the race, applies the Dvergar stats effect and refreshes the visuals.
        /// </summary>
        private void SelectDvergar()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Dvergar";
                var dvergarNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (dvergarNet != null && dvergarNet.IsValid())
                {
                    dvergarNet.GetZDO().Set("RacesOfValheim_Race", "Dvergar");
                }
                // Added by name hash and removed by ResetRace's registry loop like the other stats
                // effects.
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_DvergarStats".GetStableHashCode(), true);

                // Trigger visual update by calling UpdateVisuals
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    // Calls UpdateVisuals rather than UpdateColors, re-evaluating equipment
                    // visuals, not just colours.
                    playerVisEquipment.GetType().GetMethod("UpdateVisuals", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_dvergar"));
                CloseRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Sets the race, applies the Sverm stats effect and unequips items in every slot type that
        /// SvermConfig seals.
        /// </summary>
        private void SelectSverm()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Sverm";
                var svermNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (svermNet != null && svermNet.IsValid())
                {
                    svermNet.GetZDO().Set("RacesOfValheim_Race", "Sverm");
                }
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_SvermStats".GetStableHashCode(), true);

                // Unequip whatever is worn in the slots Sverm seals.
                Humanoid svermPlayer = Player.m_localPlayer;
                // Example: if the sealed slots are helmet and chest, the player's equipped helmet
                // and chest pieces are unequipped, and other gear stays on.
                foreach (ItemDrop.ItemData.ItemType sealedSlot in SvermConfig.SealedSlots)
                {
                    ItemDrop.ItemData sealedItem = null;
                    // Finds the first equipped item of this slot type. The break stops the scan at
                    // that match.
                    foreach (var equipped in svermPlayer.GetInventory().GetEquippedItems())
                    {
                        if (equipped != null && equipped.m_shared != null && equipped.m_shared.m_itemType == sealedSlot)
                        {
                            sealedItem = equipped;
                            break;
                        }
                    }
                    // The unequip happens after the scan has finished, so the equipped-items
                    // collection is not changed while it is being enumerated.
                    if (sealedItem != null)
                    {
                        svermPlayer.UnequipItem(sealedItem, triggerEquipEffects: false);
                    }
                }

                // Refresh the equipment visuals.
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    playerVisEquipment.GetType().GetMethod("UpdateVisuals", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_sverm"));
                CloseRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Tries the seeker brute trophy, then the seeker trophy, then chitin, taking the first
        /// prefab found.
        /// </summary>
        private Sprite GetSvermIcon()
        {
            var brute = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophySeekerBrute")?.gameObject;
            if (brute == null)
                brute = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophySeeker")?.gameObject;
            // Each fallback runs only when every lookup before it returned null.
            if (brute == null)
                brute = PrefabManager.Cache.GetPrefab<ItemDrop>("Chitin")?.gameObject;
            if (brute != null)
            {
                ItemDrop itemDrop = brute.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Tries the dvergr helmet, then the key fragment, then copper, taking the first that
        /// exists in the cache.
        /// </summary>
        private Sprite GetDvergarIcon()
        {
            var dvergrHelmetObj = PrefabManager.Cache.GetPrefab<ItemDrop>("HelmetDverger")?.gameObject;
            if (dvergrHelmetObj == null) dvergrHelmetObj = PrefabManager.Cache.GetPrefab<ItemDrop>("DvergrKeyFragment")?.gameObject;
            if (dvergrHelmetObj == null) dvergrHelmetObj = PrefabManager.Cache.GetPrefab<ItemDrop>("Copper")?.gameObject;
            if (dvergrHelmetObj != null)
            {
                ItemDrop itemDrop = dvergrHelmetObj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Sets the race, applies the Trenta stats effect and refreshes colours.
        /// </summary>
        private void SelectTrenta()
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_customData["Race"] = "Trenta";
                var trentaNet = Player.m_localPlayer.GetComponent<ZNetView>();
                if (trentaNet != null && trentaNet.IsValid())
                {
                    trentaNet.GetZDO().Set("RacesOfValheim_Race", "Trenta");
                }
                // Added by name hash. ResetRace also calls TrentaMuspell's reset for the form
                // itself.
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_TrentaStats".GetStableHashCode(), true);

                // Trigger skin color update by calling UpdateColors
                VisEquipment playerVisEquipment = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (playerVisEquipment != null)
                {
                    playerVisEquipment.GetType().GetMethod("UpdateColors", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(playerVisEquipment, null);
                }

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_core_chose_path_trenta"));
                CloseRaceSelectionMenu();
            }
        }

        /// <summary>
        /// Tries the greydwarf brute trophy and falls back to wood.
        /// </summary>
        private Sprite GetTrentaIcon()
        {
            var brute = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyGreydwarfBrute")?.gameObject;
            if (brute == null)
                brute = PrefabManager.Cache.GetPrefab<ItemDrop>("Wood")?.gameObject;
            if (brute != null)
            {
                ItemDrop itemDrop = brute.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0) return itemDrop.m_itemData.m_shared.m_icons[0];
            }
            return null;
        }

        /// <summary>
        /// Tears down the menu and always releases the input block, even when no menu was open.
        /// </summary>
        public void CloseRaceSelectionMenu()
        {
            if (raceSelectionMenu != null)
            {
                // Destroy takes effect at the end of the frame. The field is cleared at once, so
                // ShowRaceSelectionMenu can build a new menu right away.
                UnityEngine.Object.Destroy(raceSelectionMenu);
                raceSelectionMenu = null;
            }
            // Pairs with BlockInput(true) in ShowRaceSelectionMenu. It runs unconditionally, so
            // input is released even after a failed open.
            GUIManager.BlockInput(false);
        }
    }
}
