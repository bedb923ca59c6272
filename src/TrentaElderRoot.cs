using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// The Trenta race's Root of the Elder: a hammer piece cloned from the workbench, with a
    /// borrowed model and a behaviour that heals itself and repairs nearby player pieces.
    /// </summary>
    public static class TrentaElderRoot
    {
        /// <summary>Register the piece.</summary>
        public static void Register()
        {
            GameObject root = PrefabManager.Instance.CreateClonedPrefab("TrentaElderRoot", "piece_workbench");
            if (root == null)
            {
                Jotunn.Logger.LogWarning("[Trenta] Could not clone piece_workbench; the Root of the Elder is not registered.");
                return;
            }

            // Strip inherited behaviour off the clone, keeping only Piece, ZNetView and WearNTear.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null) continue;
                if (behaviour is Piece || behaviour is ZNetView || behaviour is WearNTear) continue;
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
            // Hide the workbench mesh too.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null) renderer.enabled = false;
            }

            AswidBloodRefinery.StripOffensive(root, "TrentaElderRoot");

            GameObject model = ResolveModelSource();
            if (model != null)
            {
                ModelBorrow.Attach(root.transform, "RootModel", model,
                    Vector3.zero, Quaternion.identity, TrentaConfig.ElderRootModelSize, "Trenta");
            }

            // StripLife runs after the model is attached, and before our own behaviour is added.
            SvermHive.StripLife(root);

            WearNTear wear = root.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_health = TrentaConfig.ElderRootHealth;
                wear.m_materialType = WearNTear.MaterialType.Wood;
            }

            root.AddComponent<TrentaElderRootBehaviour>();

            // ---- build menu + Piece tuning ----------------------------------------------------
            Sprite icon = BorrowIcon("Guck");

            Piece piece = root.GetComponent<Piece>() ?? root.AddComponent<Piece>();
            piece.m_craftingStation = null;
            piece.m_resources = new Piece.Requirement[0];
            piece.m_name = "$rov_piece_trenta_elderroot_name";
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_groundOnly = true;
            piece.m_icon = icon;

            // Borrow the vanilla workbench's place effect.
            Piece workbench = PrefabManager.Cache.GetPrefab<Piece>("piece_workbench");
            if (workbench != null && workbench.m_placeEffect != null)
            {
                piece.m_placeEffect = workbench.m_placeEffect;
            }

            PieceConfig config = new PieceConfig
            {
                Name = "$rov_piece_trenta_elderroot_name",
                Description = "$rov_piece_trenta_elderroot_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                Icon = icon,
                Requirements = new[]
                {
                    new RequirementConfig("Guck", TrentaConfig.ElderRootRecipeGuckAmount, 0, true),
                    new RequirementConfig("FineWood", TrentaConfig.ElderRootRecipeFineWoodAmount, 0, true),
                },
            };
            PieceManager.Instance.AddPiece(new CustomPiece(root, false, config));
            Jotunn.Logger.LogInfo("[Trenta] Registered 'TrentaElderRoot' ($rov_piece_trenta_elderroot_name) on the hammer's Crafting page.");
        }

        /// <summary>
        /// Borrow the source prefab's "Visual" child rather than the whole prefab; fall back to the
        /// whole prefab only when it carries nothing alive.
        /// </summary>
        private static GameObject ResolveModelSource()
        {
            const string hiveName = "TentaRoot";
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(hiveName);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning($"[Trenta] No '{hiveName}' to borrow the Root's model from; the piece is registered without a model.");
                return null;
            }

            Transform visual = prefab.transform.Find("Visual");
            if (visual != null)
            {
                Jotunn.Logger.LogInfo($"[Trenta] Root model taken from '{hiveName}/Visual' - the creature itself is left alone.");
                return visual.gameObject;
            }

            // No "Visual" child: borrow the prefab whole only if SvermHive's safety check passes.
            if (SvermHive.IsSafeScenery(prefab, hiveName))
            {
                Jotunn.Logger.LogInfo($"[Trenta] '{hiveName}' has no 'Visual' child but carries nothing alive; borrowing from it whole.");
                return prefab;
            }

            Jotunn.Logger.LogWarning($"[Trenta] '{hiveName}' is alive and has no 'Visual' child to borrow safely. The Root is registered WITHOUT a model rather than risking a live Character on a building - run `dumpelder {hiveName}` in the console to see its real hierarchy and name the right child here.");
            return null;
        }

        private static Sprite BorrowIcon(string prefabName)
        {
            ItemDrop item = PrefabManager.Cache.GetPrefab<ItemDrop>(prefabName);
            Sprite[] icons = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>
        /// Teach the player the Root of the Elder and refresh their available pieces list so it
        /// shows up in the hammer.
        /// </summary>
        public static void EnsureKnown(Player player)
        {
            if (player == null) return;

            GameObject prefab = PrefabManager.Instance.GetPrefab("TrentaElderRoot");
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;

            Traverse traverse = Traverse.Create(player);
            traverse.Method("AddKnownPiece", new object[] { piece }).GetValue();

            // The visible half of the inject - without it the player never SEES the new piece.
            traverse.Method("UpdateAvailablePiecesList").GetValue();
        }
    }

    /// <summary>
    /// Behaviour for the Elder root: self-heal while not recently hit, and a periodic repair pulse.
    /// </summary>
    public class TrentaElderRootBehaviour : MonoBehaviour
    {
        private WearNTear m_wear;
        private float m_lastHitTime = -9999f;
        private float m_nextRepairTick;

        private void Start()
        {
            m_wear = GetComponent<WearNTear>();
            if (m_wear != null) m_wear.m_onDamaged += OnHit;
            m_nextRepairTick = Time.time + TrentaConfig.ElderRootRepairInterval;
        }

        private void OnDestroy()
        {
            if (m_wear != null) m_wear.m_onDamaged -= OnHit;
        }

        private void OnHit() => m_lastHitTime = Time.time;

        private void Update()
        {
            TickSelfHeal();

            if (Time.time >= m_nextRepairTick)
            {
                m_nextRepairTick = Time.time + TrentaConfig.ElderRootRepairInterval;
                RunRepairPulse();
            }
        }

        // Self-heal runs on the ZDO owner only.
        private void TickSelfHeal()
        {
            if (m_wear == null) return;

            ZNetView znv = m_wear.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid() || !znv.IsOwner()) return;

            if (Time.time - m_lastHitTime < TrentaConfig.ElderRootSelfHealDelay) return;

            // ZDO health is the source of truth.
            float health = znv.GetZDO().GetFloat(ZDOVars.s_health, m_wear.m_health);
            if (health >= m_wear.m_health) return;

            float heal = TrentaConfig.ElderRootSelfHealPercentPerSecond * m_wear.m_health * Time.deltaTime;
            heal = Mathf.Min(heal, m_wear.m_health - health);
            if (heal > 0f) m_wear.ApplyDamage(-heal);
        }

        // Repairs player-placed pieces within the repair radius.
        private void RunRepairPulse()
        {
            Collider[] hits = Physics.OverlapSphere(transform.position, TrentaConfig.ElderRootRepairRadius);
            foreach (Collider col in hits)
            {
                if (col == null) continue;
                WearNTear wnt = col.GetComponentInParent<WearNTear>();
                if (wnt == null || wnt == m_wear) continue;

                Piece piece = wnt.GetComponent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer()) continue;

                wnt.Repair();
            }
        }
    }

    /// <summary>
    /// Placement guard for the Elder root: only a Trenta may place it, and only once the Elder has fallen.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece",
        new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    public static class TrentaElderRootPlacementPatch
    {
        public static bool Prefix(Player __instance, Piece __0)
        {
            if (__instance != Player.m_localPlayer || __0 == null) return true;

            // Compare by prefab name, with any '(Clone)' suffix stripped.
            if (Utils.GetPrefabName(__0.gameObject) != "TrentaElderRoot") return true;

            if (!TrentaRace.IsTrenta())
            {
                __instance.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_trenta_root_will_not_take_hold"), 0, null);
                return false;
            }

            // Only progression state 3 - the fall - allows placing it.
            if (BossProgressionManager.GetCurrentProgressionState() < TrentaConfig.ElderRootUnlockState)
            {
                __instance.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_trenta_elder_has_not_fallen_yet"), 0, null);
                return false;
            }

            return true;
        }
    }
}
