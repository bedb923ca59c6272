/*
 * Builds the war totem piece and the hireable troop prefabs at registration. Register collects the
 * distinct creatures across every troop, then clones each one into a "TrolHired_" prefab with
 * loyalty settings. It records the mapping that HiredNameFor reads, then clones the workbench into
 * the totem. The totem keeps only the workbench's piece, network view and health, hides the
 * original meshes, and adds a borrowed model, a hidden head, a Switch and a disabled Trader. Two
 * patches finish the wiring. Spawning teaches the local player the piece, and placement is refused
 * unless the player is a trol.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RacesOfValheim
{
    /// <summary>
    /// The war totem a trol hires troops at: a cloned workbench stripped
    /// down to its piece, wearing a borrowed totem model and a king's head
    /// that starts hidden. The troops are clones of vanilla creatures made
    /// loyal by <see cref="RaisedThrall"/>.
    /// </summary>
    public static class TrolTotem
    {
        public const string PieceName = "TrolWarTotem";
        public const string PieceDisplayName = "$rov_piece_trol_wartotem_name";
        public const string RaceId = "Trol";
        public const string CoreWood = "RoundLog";
        public const string TrollHead = "TrophyForestTroll";
        public const string UpgradeItem = "YagluthDrop";
        public const string YagluthHead = "TrophyGoblinKing";
        public const int UpgradeProgressionState = 6;
        public const int MaxTroops = 5;

        private const float TotemHeight = 2.2f;
        private const float HeadSize = 0.9f;
        private const float HeadSink = 0.35f;
        /// <summary>
        /// Euler angles in degrees for the head's orientation on top of the totem.
        /// </summary>
        private static readonly Quaternion HeadTilt = Quaternion.Euler(270f, 180f, 0f);

        public const string KeyGroup = "RoV_trolGroup";

        /// <summary>
        /// Becomes each hired creature's BaseAI random-move range; the next three values pass
        /// unchanged into RaisedThrall.
        /// </summary>
        public const float LeashRange = 12f;
        public const float WitherSeconds = 60f;
        public const float HomeCheckRange = 25f;
        public const int MaxFollowers = -1;

        /// <summary>What the totem offers, in menu order.</summary>
        public static readonly Troop[] Troops =
        {
            new Troop
            {
                // Find matches on Id. Members pairs a vanilla prefab name with a head count, so
                // this patrol is six creatures for 400.
                Id = "greydwarf_patrol",
                Display = "$rov_troop_trol_greydwarf_patrol",
                Price = 400,
                NeedsUpgrade = false,
                Icon = "TrophyGreydwarfBrute",
                Members = new[]
                {
                    new KeyValuePair<string, int>("Greydwarf", 4),
                    new KeyValuePair<string, int>("Greydwarf_Shaman", 1),
                    new KeyValuePair<string, int>("Greydwarf_Elite", 1),
                },
            },
            new Troop
            {
                Id = "troll",
                Display = "$rov_troop_trol_troll",
                Price = 700,
                NeedsUpgrade = false,
                Icon = TrollHead,
                Members = new[]
                {
                    new KeyValuePair<string, int>("Troll", 1),
                },
            },
            new Troop
            {
                Id = "troll_summoned",
                Display = "$rov_troop_trol_troll_summoned",
                Price = 900,
                NeedsUpgrade = false,
                Icon = TrollHead,
                Members = new[]
                {
                    new KeyValuePair<string, int>("Troll_Summoned", 1),
                },
            },
            new Troop
            {
                Id = "goblin_patrol",
                Display = "$rov_troop_trol_goblin_patrol",
                Price = 1400,
                NeedsUpgrade = true,
                Icon = "TrophyGoblinBrute",
                Members = new[]
                {
                    new KeyValuePair<string, int>("Goblin", 4),
                    new KeyValuePair<string, int>("GoblinShaman", 1),
                    new KeyValuePair<string, int>("GoblinBrute", 1),
                },
            },
            new Troop
            {
                Id = "goblin_band",
                Display = "$rov_troop_trol_goblin_band",
                Price = 2000,
                NeedsUpgrade = true,
                Icon = "TrophyGoblin",
                Members = new[]
                {
                    new KeyValuePair<string, int>("Goblin", 4),
                    new KeyValuePair<string, int>("GoblinArcher", 4),
                },
            },
        };

        /// <summary>Vanilla prefab name to the name of its hired clone.</summary>
        private static readonly Dictionary<string, string> HiredPrefabs =
            new Dictionary<string, string>();

        /// <summary>
        /// Plain data. Member keys must be vanilla prefabs that Register can clone, or HiredNameFor
        /// returns null for them.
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
        /// Linear search in menu order. An unknown id gives null, and a duplicate id returns the
        /// first match.
        /// </summary>
        public static Troop Find(string id)
        {
            foreach (Troop troop in Troops)
            {
                if (troop.Id == id)
                {
                    return troop;
                }
            }

            return null;
        }

        /// <summary>
        /// Null for any prefab that Register has not run for, or that failed to clone.
        /// </summary>
        public static string HiredNameFor(string vanillaPrefab)
        {
            string hired;
            return HiredPrefabs.TryGetValue(vanillaPrefab, out hired) ? hired : null;
        }

        public static void Register()
        {
            // The set removes duplicates, so Goblin, listed in two troops, is cloned only once.
            var sources = new HashSet<string>();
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

            RegisterPiece();
        }

        private static void RegisterHired(string source)
        {
            // For example, "Greydwarf" becomes "TrolHired_Greydwarf".
            string hiredName = "TrolHired_" + source;
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(hiredName, source);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Trol] Could not clone " + source + "; that troop cannot be hired.");
                return;
            }

            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.m_randomMoveRange = LeashRange;
            }

            // Hired troops drop nothing.
            foreach (CharacterDrop drop in prefab.GetComponentsInChildren<CharacterDrop>(true))
            {
                if (drop != null)
                {
                    // DestroyImmediate removes the drop before the prefab is registered, not at
                    // the end of the frame.
                    Object.DestroyImmediate(drop);
                }
            }

            RaisedThrall thrall = prefab.AddComponent<RaisedThrall>();
            thrall.m_kind = hiredName;
            thrall.m_commandingRace = RaceId;
            thrall.m_maxFollowers = MaxFollowers;
            thrall.m_witherSeconds = WitherSeconds;
            thrall.m_homeCheckRange = HomeCheckRange;
            thrall.m_refusalMessage = "$rov_msg_thrall_refusal_trol";
            prefab.AddComponent<SkeletonSentryBehaviour>();

            PrefabManager.Instance.AddPrefab(prefab);
            // Written only after a successful clone and registration, so a failed clone has no
            // mapping.
            HiredPrefabs[source] = hiredName;
        }

        private static void RegisterPiece()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, "piece_workbench");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("[Trol] Could not clone piece_workbench; the war totem is not registered.");
                return;
            }

            // Keep only the piece, its network view and its health.
            foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null && !(behaviour is Piece) && !(behaviour is ZNetView) && !(behaviour is WearNTear))
                {
                    Object.DestroyImmediate(behaviour);
                }
            }

            // Hides only the workbench's own meshes, because the totem and head models are
            // attached after this.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }

            AswidBloodRefinery.StripOffensive(prefab, PieceName);

            GameObject model = ModelBorrow.Attach(prefab.transform, "TotemModel", ItemMesh("GoblinTotem"),
                Vector3.zero, Quaternion.identity, TotemHeight, RaceId, false);

            TrolTotemBehaviour totem = prefab.AddComponent<TrolTotemBehaviour>();

            foreach (Switch oldSwitch in prefab.GetComponentsInChildren<Switch>(true))
            {
                if (oldSwitch != null)
                {
                    Object.DestroyImmediate(oldSwitch);
                }
            }

            totem.m_switch = prefab.AddComponent<Switch>();
            totem.m_switch.m_name = PieceDisplayName;

            Trader trader = prefab.GetComponent<Trader>() ?? prefab.AddComponent<Trader>();
            trader.m_name = PieceDisplayName;
            // Left disabled, so Unity never runs its update, with every stock and dialogue list
            // replaced by an empty one.
            trader.enabled = false;
            trader.m_items = new List<Trader.TradeItem>();
            trader.m_useItems = new List<Trader.TraderUseItem>();
            trader.m_randomTalk = new List<string>();
            trader.m_randomGreets = new List<string>();
            trader.m_randomGoodbye = new List<string>();
            trader.m_randomStartTrade = new List<string>();
            trader.m_randomBuy = new List<string>();
            trader.m_randomSell = new List<string>();
            trader.m_randomGiveItemNo = new List<string>();
            trader.m_randomUseItemAlreadyRecieved = new List<string>();
            trader.m_randomTalkConditionals = new List<Trader.ConditionalDialog>();

            // The head is lowered into the crown by HeadSink times its size. If the crown measures
            // 2.2 m, the head sits at 2.2 − 0.35·0.9 = 1.885 m.
            float crown = ModelBorrow.HeightOf(model);
            const float sink = HeadSink * HeadSize;
            Jotunn.Logger.LogInfo(
                string.Format("[Trol] Totem crown measured at {0:0.##} m; the king's head is ", crown)
                + string.Format("{0} m across and sunk {1:0.##} m into it.", HeadSize, sink));

            totem.m_yagluthHead = ModelBorrow.Attach(prefab.transform, "TotemHeadYagluth", ItemMesh(YagluthHead),
                new Vector3(0f, crown - sink, 0f), HeadTilt, HeadSize, RaceId, false);
            // Starts hidden; the totem behaviour keeps the reference to it.
            totem.m_yagluthHead.SetActive(false);

            Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            piece.m_craftingStation = null;
            // Left empty here. The CustomPiece config below supplies the cost: one RoundLog and
            // one forest troll trophy, both returned when the piece is removed.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_name = PieceDisplayName;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            // Null if the trophy prefab or its icons are missing.
            piece.m_icon = BorrowIcon(TrollHead);

            // Reuses the workbench's placement effect when it is available.
            Piece workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            if (workbench != null && workbench.m_placeEffect != null)
            {
                piece.m_placeEffect = workbench.m_placeEffect;
            }

            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
            {
                Name = PieceDisplayName,
                Description = "$rov_piece_trol_wartotem_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = BorrowIcon(TrollHead),
                Requirements = new[]
                {
                    new RequirementConfig(CoreWood, 1, 0, true),
                    new RequirementConfig(TrollHead, 1, 0, true),
                },
            }));
        }

        /// <summary>The item's "attach" child, or the item itself when it has none.</summary>
        private static GameObject ItemMesh(string itemPrefab)
        {
            GameObject item = PrefabManager.Cache.GetPrefab<GameObject>(itemPrefab);
            Transform attach = item != null ? item.transform.Find("attach") : null;
            return attach != null ? attach.gameObject : item;
        }

        /// <summary>Adds the totem to the player's known pieces.</summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null)
            {
                return;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab(PieceName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }

            // Traverse calls the player's non-public methods: it adds the piece, then refreshes
            // the build list so the piece shows up. There is no race check, so every local player
            // sees the piece and TrolTotemRaceLockPatch decides who may place it.
            Traverse traverse = Traverse.Create(player);
            traverse.Method("AddKnownPiece", piece).GetValue();
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }

        private static Sprite BorrowIcon(string prefabName)
        {
            // Returns the item's first icon, or null anywhere the chain breaks.
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons
                : null;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }

            return icons[0];
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class TrolTotemKnownPatch
    {
        public static void Postfix(Player __instance)
        {
            // Only the local player's own known pieces are changed.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            TrolTotem.EnsureKnown(__instance);
        }
    }

    /// <summary>Only a trol may place the war totem.</summary>
    [HarmonyPatch(typeof(Player), "PlacePiece",
        new[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    public static class TrolTotemRaceLockPatch
    {
        // Returning false skips PlacePiece entirely. __0 is the Piece argument. Other players,
        // null pieces and any piece other than the totem always pass through.
        public static bool Prefix(Player __instance, Piece __0)
        {
            if (__instance != Player.m_localPlayer || __0 == null)
            {
                return true;
            }

            if (Utils.GetPrefabName(__0.gameObject) != TrolTotem.PieceName)
            {
                return true;
            }

            if (TrolRace.IsTrol())
            {
                return true;
            }

            // A non-trol gets a centre-screen message instead of the piece.
            __instance.Message(MessageHud.MessageType.Center,
                ModText.Get("rov_msg_trol_head_will_not_shout"));
            return false;
        }
    }
}
