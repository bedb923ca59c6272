/*
 * Adds Trol-only features: an XP boost for five favored skills, three status effects that borrow
 * the Stone icon, and a buildable war totem that hires cloned creatures. TrolTotem.Register clones
 * each distinct troop member into a "TrolHired_" prefab carrying RaisedThrall and
 * SkeletonSentryBehaviour and records it in HiredPrefabs. It then turns a workbench clone into the
 * totem piece. HiredNameFor only answers after Register has run, and EnsureKnown finds nothing
 * until the piece prefab exists. Two Player patches teach the local player the totem on spawn and
 * refuse its placement by anyone who is not a Trol.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using static Skills;
using Object = UnityEngine.Object;
using Light = UnityEngine.Light;

namespace RacesOfValheim
{
    // --- Favored skills: Trols gain more XP in their favored skills once progression allows it ---
    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    public static class Trol_Skills_RaiseSkill_Patch
    {
        /// <summary>
        /// Because factor is passed by ref, the value multiplied here is the one RaiseSkill goes on
        /// to use. For example, a factor of 1 and a multiplier of 1.5 give 1.5 times the XP.
        /// Nothing changes unless the skill owner is the local player, the player is a Trol and
        /// progression state is at least 2.
        /// </summary>
        public static void Prefix(Skills __instance, SkillType skillType, ref float factor)
        {
            // The owning player is read through Traverse reflection; a Skills instance with no
            // player yields null and skips the boost.
            Player player = Traverse.Create(__instance).Field("m_player").GetValue<Player>();

            // Only apply to the local player
            if (player != null && player == Player.m_localPlayer && TrolRace.IsTrol() && BossProgressionManager.GetCurrentProgressionState() >= 2)
            {
                // Only these five skills are favored; every other skill keeps its unmodified
                // factor.
                if (skillType == SkillType.Clubs || skillType == SkillType.Unarmed || skillType == SkillType.Axes || skillType == SkillType.Pickaxes || skillType == SkillType.WoodCutting)
                {
                    factor *= TrolConfig.FavoredSkillXPMultiplier.Value;
                }
            }
        }
    }

    /// <summary>
    /// Throw-rock cooldown marker with a fixed 60-second lifetime; its icon is the first icon of
    /// the Stone item.
    /// </summary>
    public class SE_TrolThrowRockCooldown : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_TrolThrowRockCooldown";
            m_name = "$rov_se_trol_throwcd_name";
            m_tooltip = "$rov_se_trol_throwcd_tooltip";
            m_ttl = 60f;

            // If Stone is missing or has no icons, m_icon is left as base.Setup left it.
            GameObject stone = PrefabManager.Cache.GetPrefab<GameObject>("Stone");
            if (stone != null)
            {
                ItemDrop itemDrop = stone.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    m_icon = itemDrop.m_itemData.m_shared.m_icons[0];
                }
            }
        }
    }

    public class SE_TrolTrueForm : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_TrolTrueForm";
            m_name = "$rov_se_trol_trueform_name";
            m_tooltip = "$rov_se_trol_trueform_tooltip";
            // At progression state 8 or above the ttl is 0, which the existing note treats as
            // permanent. Below that, the configured duration is read again on each Setup.
            m_ttl = BossProgressionManager.GetCurrentProgressionState() >= 8 ? 0f : TrolConfig.TrueFormDuration.Value; // Permanent True Form when Complete

            GameObject stone = PrefabManager.Cache.GetPrefab<GameObject>("Stone");
            if (stone != null)
            {
                ItemDrop itemDrop = stone.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    m_icon = itemDrop.m_itemData.m_shared.m_icons[0];
                }
            }
        }
    }

    public class SE_TrolTrueFormCooldown : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            name = "SE_TrolTrueFormCooldown";
            m_name = "$rov_se_trol_trueformcd_name";
            m_tooltip = "$rov_se_trol_trueformcd_tooltip";
            // The config is read at each Setup, so a changed cooldown applies the next time the
            // effect is set up.
            m_ttl = TrolConfig.TrueFormCooldown.Value; // Use TrolConfig

            GameObject stone = PrefabManager.Cache.GetPrefab<GameObject>("Stone");
            if (stone != null)
            {
                ItemDrop itemDrop = stone.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    m_icon = itemDrop.m_itemData.m_shared.m_icons[0];
                }
            }
        }
    }

    public static class TrolStatusEffects
    {
        /// <summary>
        /// One instance of each effect is created and named before registration, so lookups by
        /// these names match; Setup assigns the same name again when the effect starts.
        /// </summary>
        public static void RegisterStatusEffects()
        {
            SE_TrolThrowRockCooldown seThrowRock = ScriptableObject.CreateInstance<SE_TrolThrowRockCooldown>();
            seThrowRock.name = "SE_TrolThrowRockCooldown";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(seThrowRock, fixReference: false));

            SE_TrolTrueForm seTrueForm = ScriptableObject.CreateInstance<SE_TrolTrueForm>();
            seTrueForm.name = "SE_TrolTrueForm";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(seTrueForm, fixReference: false));

            SE_TrolTrueFormCooldown seTrueFormCooldown = ScriptableObject.CreateInstance<SE_TrolTrueFormCooldown>();
            seTrueFormCooldown.name = "SE_TrolTrueFormCooldown";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(seTrueFormCooldown, fixReference: false));
        }
    }

    public static class TrolTotem
    {
        /// <summary>
        /// Serves both as the cloned prefab's name and as the name the race-lock patch compares
        /// placed pieces against.
        /// </summary>
        public const string PieceName = "TrolWarTotem";

        public const string PieceDisplayName = "$rov_piece_trol_wartotem_name";
        public const string RaceId = "Trol";

        public const string CoreWood = "RoundLog";
        public const string TrollHead = "TrophyForestTroll";
        public const string UpgradeItem = "YagluthDrop";
        public const string YagluthHead = "TrophyGoblinKing";
        public const int UpgradeProgressionState = 6;
        public const int MaxTroops = 5;

        /// <summary>
        /// Target height passed to ModelBorrow.Attach when sizing the goblin totem model.
        /// </summary>
        private const float TotemHeight = 2.2f;

        private const float HeadSize = 0.9f;
        /// <summary>
        /// A fraction of HeadSize: 0.35 × 0.9 m sinks the head 0.315 m below the measured crown.
        /// </summary>
        private const float HeadSink = 0.35f;
        private static readonly Quaternion HeadTilt = Quaternion.Euler(270f, 180f, 0f);

        public const string KeyGroup = "RoV_trolGroup";

        public const float LeashRange = 12f;
        public const float WitherSeconds = 60f;
        public const float HomeCheckRange = 25f;
        public const int MaxFollowers = -1;

        /// <summary>
        /// One hireable option: Members pairs a vanilla prefab name with how many of it the troop
        /// contains, and NeedsUpgrade marks troops that require the upgraded totem.
        /// </summary>
        public class Troop
        {
            public string Id;
            public string Display;
            public int Price;
            public bool NeedsUpgrade;
            public string Icon;
            public KeyValuePair<string, int>[] Members;
        }

        /// <summary>
        /// Register derives the set of prefabs to clone from these members, so a creature added
        /// here is cloned automatically.
        /// </summary>
        public static readonly Troop[] Troops =
        {
            new Troop
            {
                Id           = "greydwarf_patrol",
                Display      = "$rov_troop_trol_greydwarf_patrol",
                Price        = 400,
                NeedsUpgrade = false,
                Icon         = "TrophyGreydwarfBrute",
                Members      = new[]
                {
                    new KeyValuePair<string, int>("Greydwarf",        4),
                    new KeyValuePair<string, int>("Greydwarf_Shaman", 1),
                    new KeyValuePair<string, int>("Greydwarf_Elite",  1)
                }
            },
            new Troop
            {
                Id           = "troll",
                Display      = "$rov_troop_trol_troll",
                Price        = 700,
                NeedsUpgrade = false,
                Icon         = TrollHead,
                Members      = new[] { new KeyValuePair<string, int>("Troll", 1) }
            },
            new Troop
            {
                Id           = "troll_summoned",
                Display      = "$rov_troop_trol_troll_summoned",
                Price        = 900,
                NeedsUpgrade = false,
                Icon         = TrollHead,
                Members      = new[] { new KeyValuePair<string, int>("Troll_Summoned", 1) }
            },
            new Troop
            {
                Id           = "goblin_patrol",
                Display      = "$rov_troop_trol_goblin_patrol",
                Price        = 1400,
                NeedsUpgrade = true,
                Icon         = "TrophyGoblinBrute",
                Members      = new[]
                {
                    new KeyValuePair<string, int>("Goblin",      4),
                    new KeyValuePair<string, int>("GoblinShaman", 1),
                    new KeyValuePair<string, int>("GoblinBrute",  1)
                }
            },
            new Troop
            {
                Id           = "goblin_band",
                Display      = "$rov_troop_trol_goblin_band",
                Price        = 2000,
                NeedsUpgrade = true,
                Icon         = "TrophyGoblin",
                Members      = new[]
                {
                    new KeyValuePair<string, int>("Goblin",       4),
                    new KeyValuePair<string, int>("GoblinArcher", 4)
                }
            }
        };

        /// <summary>
        /// Maps a vanilla prefab name to its hired clone's name; an entry appears only after that
        /// clone was created and added.
        /// </summary>
        private static readonly Dictionary<string, string> HiredPrefabs = new Dictionary<string, string>();

        /// <summary>
        /// Linear, case-sensitive search by Id; returns null for an unknown id.
        /// </summary>
        public static Troop Find(string id)
        {
            foreach (Troop troop in Troops)
            {
                if (troop.Id == id) return troop;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the source was never a troop member or its clone failed.
        /// </summary>
        public static string HiredNameFor(string vanillaPrefab)
        {
            return HiredPrefabs.TryGetValue(vanillaPrefab, out string hired) ? hired : null;
        }

        public static void Register()
        {
            // The set removes repeats. Goblin appears in two troops, so the ten member entries
            // yield nine clones.
            HashSet<string> sources = new HashSet<string>();
            foreach (Troop troop in Troops)
            {
                foreach (KeyValuePair<string, int> member in troop.Members)
                {
                    sources.Add(member.Key);
                }
            }

            foreach (string source in sources)
            {
                RegisterHired(source);
            }

            // The piece is built after the hired clones, so a piece failure leaves the troop
            // prefabs registered.
            RegisterPiece();
        }

        private static void RegisterHired(string source)
        {
            string hired = "TrolHired_" + source;

            // CreateClonedPrefab returning null means the source prefab could not be cloned; that
            // creature is then skipped and gets no HiredPrefabs entry.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(hired, source);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Trol] Could not clone " + source + "; that troop cannot be hired.");
                return;
            }

            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                // Random wandering is limited to LeashRange (12 m), keeping hired troops near
                // where they stand.
                ai.m_randomMoveRange = LeashRange;
            }

            // The true argument includes inactive children, so no CharacterDrop survives anywhere
            // on the clone.
            CharacterDrop[] drops = prefab.GetComponentsInChildren<CharacterDrop>(true);
            foreach (CharacterDrop drop in drops)
            {
                if (drop != null) Object.DestroyImmediate(drop);
            }

            // The thrall is tagged with the clone's own name as its kind and with the Trol race as
            // commander, using the totem's shared wither and home-check settings.
            RaisedThrall thrall = prefab.AddComponent<RaisedThrall>();

            thrall.m_kind = hired;
            thrall.m_commandingRace = RaceId;
            thrall.m_maxFollowers = MaxFollowers;
            thrall.m_witherSeconds = WitherSeconds;
            thrall.m_homeCheckRange = HomeCheckRange;
            thrall.m_refusalMessage = "$rov_msg_thrall_refusal_trol";

            prefab.AddComponent<SkeletonSentryBehaviour>();

            PrefabManager.Instance.AddPrefab(prefab);
            // The mapping is written only after AddPrefab, so HiredNameFor never names a prefab
            // that was not added.
            HiredPrefabs[source] = hired;
        }

        private static void RegisterPiece()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, "piece_workbench");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Trol] Could not clone piece_workbench; the war totem is not registered.");
                return;
            }

            // ----- Clear the workbench out. -----
            MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            // Only Piece, ZNetView and WearNTear survive; every other behaviour, including
            // inactive ones, is destroyed immediately so the workbench logic is gone before new
            // components are added.
            foreach (MonoBehaviour b in behaviours)
            {
                if (b == null)                continue;
                if (b is Piece)               continue;
                if (b is ZNetView)            continue;
                if (b is WearNTear)           continue;
                Object.DestroyImmediate(b);
            }

            // The workbench's own meshes are hidden rather than removed; the borrowed model
            // attached next is what shows.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (r != null) r.enabled = false;
            }

            AswidBloodRefinery.StripOffensive(prefab, PieceName);

            // ----- Model: a goblin totem. -----
            GameObject model = ModelBorrow.Attach(prefab.transform, "TotemModel",
                ItemMesh("GoblinTotem"), Vector3.zero, Quaternion.identity, TotemHeight, RaceId);

            // Added after the sweep above, so the totem behaviour is not destroyed by it.
            TrolTotemBehaviour totem = prefab.AddComponent<TrolTotemBehaviour>();

            // Any Switch still present is removed so that the single Switch the totem references
            // is the only one on the prefab.
            Switch[] switches = prefab.GetComponentsInChildren<Switch>(true);
            foreach (Switch s in switches)
            {
                if (s != null) Object.DestroyImmediate(s);
            }
            totem.m_switch = prefab.AddComponent<Switch>();
            totem.m_switch.m_name = PieceDisplayName;

            // The Trader is kept disabled, and every item and dialogue list is replaced with an
            // empty one, so it carries no wares or lines.
            Trader trader = prefab.GetComponent<Trader>() ?? prefab.AddComponent<Trader>();
            trader.m_name = PieceDisplayName;
            trader.enabled = false;
            trader.m_items                       = new List<Trader.TradeItem>();
            trader.m_useItems                    = new List<Trader.TraderUseItem>();
            trader.m_randomTalk                  = new List<string>();
            trader.m_randomGreets                = new List<string>();
            trader.m_randomGoodbye               = new List<string>();
            trader.m_randomStartTrade            = new List<string>();
            trader.m_randomBuy                   = new List<string>();
            trader.m_randomSell                  = new List<string>();
            trader.m_randomGiveItemNo            = new List<string>();
            trader.m_randomUseItemAlreadyRecieved= new List<string>();
            trader.m_randomTalkConditionals      = new List<Trader.ConditionalDialog>();

            // ----- The king's head rests at the crown of the totem. -----
            float crownHeight = ModelBorrow.HeightOf(model);
            Jotunn.Logger.LogInfo($"[Trol] Totem crown measured at {crownHeight:0.##} m; the king's head is " +
                                  $"{HeadSize} m across and sunk {HeadSink * HeadSize:0.##} m into it.");

            // The head is placed straight above the origin, at the measured crown minus the sink.
            // A 2.2 m crown puts it at 1.885 m. It starts hidden.
            totem.m_yagluthHead = ModelBorrow.Attach(prefab.transform, "TotemHeadYagluth",
                ItemMesh(YagluthHead), new Vector3(0f, (crownHeight - HeadSink * HeadSize), 0f), HeadTilt,
                HeadSize, RaceId);
            totem.m_yagluthHead.SetActive(false);

            // ----- Piece spec, building it by hand. -----
            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            // No crafting station is needed. The resources here are emptied; the build cost comes
            // from the PieceConfig requirements below (one RoundLog and one troll trophy, both
            // recoverable).
            piece.m_craftingStation = null;
            piece.m_resources = new Piece.Requirement[0];

            piece.m_name = PieceDisplayName;
            piece.m_canBeRemoved = true;

            piece.m_groundPiece = false;
            piece.m_groundOnly = false;

            // BorrowIcon returns null if the troll trophy or its icons are missing.
            piece.m_icon = BorrowIcon(TrollHead);

            // Only the place effect is taken from the vanilla workbench, and only when it exists.
            Piece workbenchPiece = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            if (workbenchPiece != null && workbenchPiece.m_placeEffect != null)
            {
                piece.m_placeEffect = workbenchPiece.m_placeEffect;
            }

            // ----- Register -----
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, fixReference: false, new PieceConfig
            {
                Name         = PieceDisplayName,
                Description  = "$rov_piece_trol_wartotem_desc",
                PieceTable   = PieceTables.Hammer,
                Category     = PieceCategories.Crafting,
                Icon         = BorrowIcon(TrollHead),
                Requirements = new[]
                {
                    new RequirementConfig(CoreWood,   1, 0, recover: true),
                    new RequirementConfig(TrollHead,  1, 0, recover: true),
                }
            }));
        }

        // ----- Asset plumbing. -----
        private static GameObject ItemMesh(string itemPrefab)
        {
            // Prefers the item's "attach" child as the mesh source, falls back to the whole
            // prefab, and yields null if the item prefab is missing.
            GameObject source = PrefabManager.Cache.GetPrefab<GameObject>(itemPrefab);
            Transform attach = source != null ? source.transform.Find("attach") : null;
            return attach != null ? attach.gameObject : source;
        }

        // ----- Build-menu handling for discovered pieces. -----
        public static void EnsureKnown(Player player)
        {
            // The piece must be added to the known pieces before the available list is rebuilt, or
            // the build menu will not show it until the next refresh.
            if (player == null) return;

            GameObject prefab = PrefabManager.Instance.GetPrefab(PieceName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;

            Traverse traverse = Traverse.Create(player);
            traverse.Method("AddKnownPiece", piece).GetValue();
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        // ----- Borrowing an icon. -----
        private static Sprite BorrowIcon(string prefabName)
        {
            // Each link is checked for null, so a missing prefab or empty icon array gives null
            // rather than an exception.
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons
                : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class TrolTotemKnownPatch
    {
        public static void Postfix(Player __instance)
        {
            // Other players' spawns are ignored; only the local player is taught the totem.
            if (__instance != Player.m_localPlayer) return;
            TrolTotem.EnsureKnown(__instance);
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece),
                  new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    public static class TrolTotemRaceLockPatch
    {
        // __0 is the first PlacePiece argument, the piece being placed. Returning true lets
        // placement run; returning false skips it after the message, and that happens only for a
        // non-Trol local player placing the totem.
        public static bool Prefix(Player __instance, Piece __0)
        {
            if (__instance != Player.m_localPlayer) return true;
            if (__0 == null)                        return true;
            if (Utils.GetPrefabName(__0.gameObject) != TrolTotem.PieceName) return true;

            if (TrolRace.IsTrol()) return true;

            __instance.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_trol_head_will_not_shout"));
            return false;
        }
    }
}
