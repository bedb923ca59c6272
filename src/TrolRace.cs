/*
 * Runs the troll race for the local player. One persistent MonoBehaviour polls keys every frame,
 * checks each ability against the boss progression state, and runs coroutines that scale the
 * player's visual into and out of True Form or throw rocks and held logs. At setup it registers
 * the status effects and the totem, and builds one mace-based item for each tree log prefab.
 * Update watches those items' durability so that a broken log drops the tree's wood and leaves the
 * inventory. True Form is tracked through the SE_TrolTrueForm status effect: Update detects the
 * frame it disappears and starts the shrink, which then adds the cooldown. Harmony patches raise
 * health regen and favoured skill gain for the local troll, and LogImpactBreaker breaks thrown
 * logs on their first collision.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RacesOfValheim
{
    public class TrolRace : MonoBehaviour
    {
        private static TrolRace _instance;

        /// <summary>
        /// Creates a hidden GameObject on first use and keeps it across scene loads. AddComponent
        /// runs Awake immediately, which already stores the new component; the assignment
        /// afterwards stores the same one.
        /// </summary>
        public static TrolRace Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject raceObj = new GameObject("TrolRace");
                    _instance = raceObj.AddComponent<TrolRace>();
                    DontDestroyOnLoad(raceObj);
                }
                return _instance;
            }
        }

        /// <summary>
        /// The race string stored in the player's ZDO takes priority when it is set. Only when it
        /// is empty, or the network view is missing or invalid, does the method fall back to the
        /// "Race" entry in the player's custom data. With no local player it returns false.
        /// </summary>
        public static bool IsTrol()
        {
            if (Player.m_localPlayer != null)
            {
                ZNetView znv = Player.m_localPlayer.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid())
                {
                    string sRace = znv.GetZDO().GetString("RacesOfValheim_Race", "");
                    if (!string.IsNullOrEmpty(sRace)) return sRace == "Trol";
                }
                if (Player.m_localPlayer.m_customData.TryGetValue("Race", out string race))
                    return race == "Trol";
            }
            return false;
        }

        /// <summary>
        /// True while a scale coroutine runs. It blocks a new transform, blocks removing the form
        /// by key, and stops Update from starting a second revert.
        /// </summary>
        public bool isTransforming = false;
        /// <summary>
        /// True Form status from the previous frame, so Update can detect the frame the effect
        /// ends.
        /// </summary>
        private bool wasTrueFormActive = false;

        void Awake()
        {
            // A second instance removes only itself, not its GameObject, so exactly one component
            // keeps handling input.
            if (_instance != null && _instance != this)
            {
                Destroy(this);
                return;
            }
            _instance = this;
            StartCoroutine(TrolSounds.Load());
        }

        /// <summary>
        /// Every log prefab found in the cache becomes an item named "TrolWeapon_" plus the prefab
        /// name, cloned from MaceIron. Update and ThrowRockRoutine strip that prefix to find the
        /// original log again, so the naming must stay the same in all three places.
        /// </summary>
        public void CreateModAssets()
        {
            Jotunn.Logger.LogInfo("Initializing Trol Race...");
            TrolStatusEffects.RegisterStatusEffects();
            TrolTotem.Register();

            string[] logPrefabs = new string[] {
                "beech_log", "beech_log_half", "pine_log", "pine_log_half", "birch_log", "birch_log_half", 
                "oak_log", "oak_log_half", "FirTree_log", "FirTree_log_half",
                "yggdrasil_shoot_log", "yggdrasil_shoot_log_half", "AshTree_log", "AshTree_log_half", 
                "DeadTree_log", "DeadTree_log_half", "SwampTree1_log", "SwampTree1_log_half", 
                "SwampTree2_log", "SwampTree2_log_half"
            };
            foreach (var logPrefab in logPrefabs)
            {
                // Log prefabs missing from the cache are skipped without any message.
                GameObject prefabLog = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(logPrefab);
                if (prefabLog != null)
                {
                    ItemConfig logConfig = new ItemConfig();
                    logConfig.Name = "$rov_item_trol_giantslog_name";
                    logConfig.Description = "$rov_item_trol_giantslog_desc";
                    CustomItem customLog = new CustomItem("TrolWeapon_" + logPrefab, "MaceIron", logConfig);
                    if (customLog != null && customLog.ItemPrefab != null)
                    {
                        Transform attachTransform = customLog.ItemPrefab.transform.Find("attach");
                        if (attachTransform != null)
                        {
                            // Removes the mace's own visuals under "attach" so only the log mesh
                            // shows. Unity's Destroy takes effect at the end of the frame, so this
                            // loop does not skip any children.
                            foreach (Transform child in attachTransform)
                                Destroy(child.gameObject);
                            
                            // One wrapper holds all the copied meshes, so a single scale, rotation
                            // and offset applies to the whole log.
                            GameObject visualRoot = new GameObject("TrolWeaponVisual");
                            visualRoot.transform.SetParent(attachTransform);
                            visualRoot.transform.localScale = new Vector3(0.4f, 0.4f, 0.4f);
                            visualRoot.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                            visualRoot.transform.localPosition = new Vector3(0f, 0f, 1.5f);
                            
                            var meshRenderers = prefabLog.GetComponentsInChildren<MeshRenderer>(true);
                            foreach (var mr in meshRenderers)
                            {
                                // Renderers whose object name contains "lod" are not copied.
                                bool isLod = mr.gameObject.name.ToLower().Contains("lod");
                                if (!isLod)
                                {
                                    // Only the mesh, the materials and the renderer's local
                                    // transform are copied; colliders and other components of the
                                    // log are left behind.
                                    GameObject child = new GameObject(mr.gameObject.name);
                                    child.transform.SetParent(visualRoot.transform);
                                    child.transform.localPosition = mr.transform.localPosition;
                                    child.transform.localRotation = mr.transform.localRotation;
                                    child.transform.localScale = mr.transform.localScale;
                                    
                                    MeshFilter mf = child.AddComponent<MeshFilter>();
                                    MeshFilter logMf = mr.GetComponent<MeshFilter>();
                                    if (logMf != null) mf.sharedMesh = logMf.sharedMesh;
                                    
                                    MeshRenderer newMr = child.AddComponent<MeshRenderer>();
                                    newMr.sharedMaterials = mr.sharedMaterials;
                                }
                            }
                        }
                        
                        // Durability drains by the configured amount per hit. Because
                        // m_destroyBroken is false, a broken log stays in the inventory, which is
                        // why Update removes it itself. The log weighs nothing and equips in 0.1
                        // s.
                        ItemDrop itemDrop = customLog.ItemPrefab.GetComponent<ItemDrop>();
                        itemDrop.m_itemData.m_shared.m_maxDurability = TrolConfig.LogWeaponMaxDurability.Value;
                        itemDrop.m_itemData.m_shared.m_useDurability = true;
                        itemDrop.m_itemData.m_shared.m_useDurabilityDrain = TrolConfig.LogWeaponDurabilityDrainPerHit.Value;
                        itemDrop.m_itemData.m_shared.m_destroyBroken = false;
                        itemDrop.m_itemData.m_shared.m_weight = 0f;
                        itemDrop.m_itemData.m_shared.m_equipDuration = 0.1f;
                        
                        ItemManager.Instance.AddItem(customLog);
                    }
                }
            }
        }

        void Update()
        {
            // Tick is given the local player every frame, before the race check, whether the
            // player is a troll or not.
            TrolTrueFormModel.Tick(Player.m_localPlayer);

            if (!IsTrol()) return;

            // Keys are read only while RaceInput allows it; the broken-log and form checks below
            // still run every frame.
            if (RaceInput.Allowed)
            {
                if (RaceInput.IsDownIgnoringHeldKeys(TrolConfig.ThrowRockKey.Value)) TryThrowRock();
                if (RaceInput.IsDownIgnoringHeldKeys(TrolConfig.TrueFormKey.Value)) TryTrueForm();
                if (RaceInput.IsDownIgnoringHeldKeys(TrolConfig.GrabLogKey.Value)) TryGrabLog();
            }

            // Log Weapon Destruction & Drops
            ItemDrop.ItemData rightItem = Traverse.Create(Player.m_localPlayer).Field<ItemDrop.ItemData>("m_rightItem").Value;
            // m_rightItem is private and is read through reflection each frame. A log counts as
            // broken once its durability is zero or below.
            if (rightItem != null && rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name.StartsWith("TrolWeapon_"))
            {
                if (rightItem.m_durability <= 0f)
                {
                    string logName = rightItem.m_dropPrefab.name.Substring("TrolWeapon_".Length);
                    GameObject logPrefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(logName);
                    if (logPrefab != null)
                    {
                        DropOnDestroyed dod = logPrefab.GetComponent<DropOnDestroyed>();
                        if (dod != null && dod.m_dropWhenDestroyed != null)
                        {
                            // The drops come from the original log's own drop table, rolled again
                            // each time. Each drop lands within 0.5 units across of the player and
                            // 0.5 units up.
                            List<GameObject> drops = dod.m_dropWhenDestroyed.GetDropList();
                            foreach (var drop in drops)
                            {
                                Vector3 offset = UnityEngine.Random.insideUnitSphere * 0.5f;
                                offset.y = 0.5f;
                                UnityEngine.Object.Instantiate(drop, Player.m_localPlayer.transform.position + offset, Quaternion.identity);
                            }
                        }
                    }

                    // Unequip first, then remove. Because broken logs are not destroyed
                    // automatically, this is where the item leaves the inventory.
                    Player.m_localPlayer.UnequipItem(rightItem, true);
                    Player.m_localPlayer.GetInventory().RemoveItem(rightItem);
                }
            }

            // The revert starts only on the frame the effect goes from present to absent, whatever
            // removed it: the key, expiry or other code. If it ends while a transition is running,
            // that change is missed and no shrink or cooldown follows, because the stored value is
            // still updated below.
            bool isTrueFormActive = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode());
            if (wasTrueFormActive && !isTrueFormActive && !isTransforming)
            {
                RunFormRoutine(RevertTrueFormRoutine());
            }
            wasTrueFormActive = isTrueFormActive;
        }

        /// <summary>
        /// Holds only the latest form coroutine, so HardResetForReset can stop it. Rock throws are
        /// started directly and are not tracked here.
        /// </summary>
        private Coroutine formRoutine;

        private void RunFormRoutine(System.Collections.IEnumerator routine)
        {
            formRoutine = StartCoroutine(routine);
        }

        /// <summary>
        /// Stops any form transition and removes True Form from the local player.
        /// </summary>
        /// <remarks>
        ///   Returns whether there was a form to remove.
        /// </remarks>
        public bool HardResetForReset()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;

            // Stopping the coroutine midway leaves the visual at whatever scale it had reached;
            // nothing in this method sets the scale back.
            if (formRoutine != null)
            {
                StopCoroutine(formRoutine);
                formRoutine = null;
            }

            int trueFormStatus = "SE_TrolTrueForm".GetStableHashCode();
            // A running transition or last frame's state also counts, so a reset in the middle of
            // a shrink still reports that there was a form.
            bool hadForm = isTransforming || wasTrueFormActive ||
                           player.GetSEMan().HaveStatusEffect(trueFormStatus);

            if (hadForm)
            {
                player.GetSEMan().RemoveStatusEffect(trueFormStatus, true);

                ZNetView znv = player.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid())
                    znv.GetZDO().Set("RacesOfValheim_TrolTrueForm", false);
            }

            // The model can still be there after the status effect is gone.
            if (TrolTrueFormModel.RemoveLocal(player))
                hadForm = true;

            // Clearing both flags after removing the effect means the next Update sees no change
            // from present to absent, so a reset is not followed by a revert or a cooldown.
            isTransforming = false;
            wasTrueFormActive = false;
            return hadForm;
        }

        /// <summary>
        /// The key toggles the form. Below state 5 nothing happens. While in the form, the effect
        /// is removed only at state 8 or above and never mid-transition; Update then runs the
        /// shrink. Out of the form, an active cooldown blocks the transform.
        /// </summary>
        private void TryTrueForm()
        {
            if (BossProgressionManager.GetCurrentProgressionState() < 5)
            {
                return;
            }

            if (Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode()))
            {
                if (BossProgressionManager.GetCurrentProgressionState() >= 8)
                {
                    // This only removes the effect; the shrinking is started from Update's change
                    // check on a later frame.
                    if (!isTransforming) Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_TrolTrueForm".GetStableHashCode(), true);
                }
                return;
            }
            else
            {
                StatusEffect cooldown = Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_TrolTrueFormCooldown".GetStableHashCode());
                if (cooldown != null)
                {
                    return;
                }
            }

            // The transform starts only when no transition is running, so holding or repeating the
            // key cannot stack two grow routines.
            if (!isTransforming)
            {
                RunFormRoutine(TransformToTrueFormRoutine());
            }
        }

        /// <summary>
        /// Needs state 7, an active True Form and a hovered object that has a TreeLog on it or on a
        /// parent. TrolLogWeapon does the actual grab.
        /// </summary>
        private void TryGrabLog()
        {
            if (BossProgressionManager.GetCurrentProgressionState() < 7)
            {
                return;
            }

            if (!Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode()))
            {
                return;
            }

            GameObject hover = Player.m_localPlayer.GetHoverObject();
            if (hover == null) return;

            TreeLog treeLog = hover.GetComponentInParent<TreeLog>();
            if (treeLog != null)
            {
                TrolLogWeapon.GrabLog(Player.m_localPlayer, treeLog);
            }
        }

        /// <summary>
        /// The effect is added before the grow, so the player already counts as being in True Form
        /// during it. The rock cooldown is cleared so a throw is ready at once.
        /// </summary>
        private IEnumerator TransformToTrueFormRoutine()
        {
            isTransforming = true;
            Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_TrolTrueForm".GetStableHashCode(), true, 0, 0f, -1);
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_TrolThrowRockCooldown".GetStableHashCode(), true);

            float duration = 1.5f; 
            float elapsed = 0f;
            // Without an m_visual the scaling is skipped and isTransforming clears in the same
            // frame.
            GameObject visual = Traverse.Create(Player.m_localPlayer).Field("m_visual").GetValue<GameObject>();
            if (visual != null)
            {
                Vector3 startScale = visual.transform.localScale;
                // State 7 or higher uses the advanced scale from config; lower states use the
                // normal one.
                float finalScale = BossProgressionManager.GetCurrentProgressionState() >= 7 
                    ? TrolConfig.TrueFormScaleAdvanced.Value 
                    : TrolConfig.TrueFormScaleNormal.Value;
                Vector3 targetScale = new Vector3(finalScale, finalScale, finalScale);
                
                while (elapsed < duration)
                {
                    // With a 1.5 s duration at 60 frames per second, each frame moves about 1.1%
                    // of the way. elapsed/duration stays below 1 inside the loop, so the line
                    // after the loop sets the exact target.
                    visual.transform.localScale = Vector3.Lerp(startScale, targetScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                visual.transform.localScale = targetScale;
            }
            isTransforming = false;
        }

        private IEnumerator RevertTrueFormRoutine()
        {
            isTransforming = true;
            float duration = 1.5f;
            float elapsed = 0f;
            GameObject visual = Traverse.Create(Player.m_localPlayer).Field("m_visual").GetValue<GameObject>();
            if (visual != null)
            {
                Vector3 startScale = visual.transform.localScale;
                // The normal size also grows with progress: 1.2 below state 4, 1.25 from state 4
                // and 1.3 from state 6.
                float baseScale = 1.2f;
                int currentProg = BossProgressionManager.GetCurrentProgressionState();
                if (currentProg >= 6) baseScale = 1.3f;
                else if (currentProg >= 4) baseScale = 1.25f;
                Vector3 targetScale = new Vector3(baseScale, baseScale, baseScale);
                
                while (elapsed < duration)
                {
                    visual.transform.localScale = Vector3.Lerp(startScale, targetScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                visual.transform.localScale = targetScale;
            }

            // The cooldown is added only after the shrink finishes and only below state 8; from
            // state 8 the form can be entered again straight away.
            if (BossProgressionManager.GetCurrentProgressionState() < 8)
            {
                Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_TrolTrueFormCooldown".GetStableHashCode(), true, 0, 0f, -1);
            }
            isTransforming = false;
        }

        /// <summary>
        /// Needs state 3, and is refused while the rock cooldown exists. The throw coroutine runs
        /// independently of the form coroutine.
        /// </summary>
        private void TryThrowRock()
        {
            if (BossProgressionManager.GetCurrentProgressionState() < 3)
            {
                return;
            }

            if (Player.m_localPlayer.GetSEMan().GetStatusEffect("SE_TrolThrowRockCooldown".GetStableHashCode()) != null)
            {
                return;
            }

            StartCoroutine(ThrowRockRoutine());
        }

        private IEnumerator ThrowRockRoutine()
        {
            bool isTrueForm = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_TrolTrueForm".GetStableHashCode());
            float currentCooldown = isTrueForm ? TrolConfig.ThrowRockCooldownTrueForm.Value : TrolConfig.ThrowRockCooldown.Value;
            
            // The cooldown is added before any wait, so repeated presses during the wind-up are
            // refused. Its time to live is then overwritten with the value for the current form.
            StatusEffect throwCooldown = Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_TrolThrowRockCooldown".GetStableHashCode(), true, 0, 0f, -1);
            if (throwCooldown != null)
            {
                throwCooldown.m_ttl = currentCooldown;
            }

            ZSyncAnimation zanim = Traverse.Create(Player.m_localPlayer).Field("m_zanim").GetValue<ZSyncAnimation>();
            if (zanim != null)
            {
                zanim.SetTrigger("throw_bomb");
            }

            string logName = "";
            ItemDrop.ItemData rightItem = Traverse.Create(Player.m_localPlayer).Field<ItemDrop.ItemData>("m_rightItem").Value;
            bool isHoldingLog = rightItem != null && rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name.StartsWith("TrolWeapon_");

            // The source log's name is saved before the item is removed, so the same kind of log
            // can be spawned for the throw.
            if (isHoldingLog)
            {
                logName = rightItem.m_dropPrefab.name.Substring("TrolWeapon_".Length);
                Player.m_localPlayer.UnequipItem(rightItem, true);
                Player.m_localPlayer.GetInventory().RemoveItem(rightItem);
            }

            // In True Form, PlayThrow on the scene's TrolTrueFormBehavior returns a baseline
            // count. The routine waits until TrolTrueFormModel.AttackEvents moves away from that
            // count, or until 1.5 s have passed, whichever comes first. A negative baseline, or no
            // True Form, uses a fixed 0.4 s wait instead.
            TrolTrueFormBehavior tfb = isTrueForm ? UnityEngine.Object.FindObjectOfType<TrolTrueFormBehavior>() : null;
            int baseline = tfb != null ? tfb.PlayThrow() : -1;

            if (baseline >= 0)
            {
                float started = Time.time;
                while (TrolTrueFormModel.AttackEvents == baseline && Time.time - started < 1.5f)
                    yield return null;
            }
            else
            {
                yield return new WaitForSeconds(0.4f);
            }
            
            // The local player can be gone by the time the wait ends.
            if (Player.m_localPlayer == null) yield break;

            Vector3 spawnPos = Player.m_localPlayer.GetEyePoint() + Player.m_localPlayer.GetLookDir() * 1.5f;

            if (isHoldingLog && !string.IsNullOrEmpty(logName))
            {
                // The log spawns 3.5 units ahead, farther out than the rock's 1.5 units.
                Vector3 logSpawnPos = Player.m_localPlayer.GetEyePoint() + Player.m_localPlayer.GetLookDir() * 3.5f;
                // The projectile from TrolGammelLog is preferred and is launched at the velocity
                // it returns. A spawned object without a Projectile component is destroyed again.
                GameObject projPrefab = TrolGammelLog.GetProjectile(out float velocity);
                
                Projectile proj = null;
                if (projPrefab != null)
                {
                    GameObject obj = UnityEngine.Object.Instantiate(projPrefab, logSpawnPos, Quaternion.LookRotation(Player.m_localPlayer.GetLookDir()));
                    proj = obj.GetComponent<Projectile>();
                    if (proj != null)
                    {
                        proj.Setup(Player.m_localPlayer, Player.m_localPlayer.GetLookDir() * velocity, -1f, BuildThrowHitData(isTrueForm), null, null);
                    }
                    else
                    {
                        ZNetScene.instance.Destroy(obj);
                    }
                }
                
                // This fallback runs only when no projectile was set up. A physical copy of the
                // original log is launched at the configured velocity with a fixed spin, and
                // LogImpactBreaker makes it break on impact.
                GameObject logPrefab = proj == null ? ZNetScene.instance.GetPrefab(logName) : null;
                if (logPrefab != null)
                {
                    GameObject thrownLog = UnityEngine.Object.Instantiate(logPrefab, logSpawnPos, Quaternion.LookRotation(Player.m_localPlayer.GetLookDir()));
                    Rigidbody rb = thrownLog.GetComponent<Rigidbody>();
                    if (rb == null) rb = thrownLog.GetComponentInChildren<Rigidbody>();
                    if (rb != null)
                    {
                        rb.velocity = Player.m_localPlayer.GetLookDir() * TrolConfig.ThrowLogVelocity.Value;
                        rb.angularVelocity = new Vector3(10f, 5f, 0f);
                    }
                    thrownLog.AddComponent<LogImpactBreaker>();
                }
            }
            else
            {
                GameObject projectilePrefab = ZNetScene.instance.GetPrefab("troll_throw_projectile");
                if (projectilePrefab != null)
                {
                    GameObject projObj = UnityEngine.Object.Instantiate(projectilePrefab, spawnPos, Quaternion.LookRotation(Player.m_localPlayer.GetLookDir()));
                    Projectile proj = projObj.GetComponent<Projectile>();
                    if (proj != null)
                    {
                        proj.Setup(Player.m_localPlayer, Player.m_localPlayer.GetLookDir() * TrolConfig.ThrowRockProjectileVelocity.Value, -1f, BuildThrowHitData(isTrueForm), null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Blunt damage adds up. Example: base 20 with bonuses of 10, 15 and 25 gives 20 at state
        /// 3, 30 at state 4, 45 at state 6, and 70 at state 6 in True Form.
        /// </summary>
        private static HitData BuildThrowHitData(bool isTrueForm)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = TrolConfig.ThrowRockBaseDamage.Value;
            if (BossProgressionManager.GetCurrentProgressionState() >= 4) hit.m_damage.m_blunt += TrolConfig.ThrowRockBonemassBonus.Value;
            if (BossProgressionManager.GetCurrentProgressionState() >= 6) hit.m_damage.m_blunt += TrolConfig.ThrowRockYagluthBonus.Value;
            if (isTrueForm) hit.m_damage.m_blunt += TrolConfig.ThrowRockTrueFormBonus.Value;
            hit.SetAttacker(Player.m_localPlayer);
            return hit;
        }
    }

    // Guarantees thrown logs break on impact
    public class LogImpactBreaker : MonoBehaviour
    {
        /// <summary>
        /// Makes the log break only once; later collisions are ignored.
        /// </summary>
        private bool broken = false;
        private float armTime;

        private void Awake()
        {
            // The log is still inside the player's collider when it spawns.
            armTime = Time.time + 0.2f;
        }

        void OnCollisionEnter(Collision collision)
        {
            if (broken || Time.time < armTime) return;
            broken = true;

            // The log's own IDestructible (such as its TreeLog) is sent 9999 chop damage. A log
            // without one is only marked as broken and stays in the world.
            IDestructible destructible = GetComponent<IDestructible>();
            if (destructible != null)
            {
                HitData hit = new HitData();
                hit.m_damage.m_chop = 9999f;
                // Uses the first contact point when there is one, otherwise the log's own
                // position.
                hit.m_point = collision.contacts.Length > 0 ? collision.contacts[0].point : transform.position;
                destructible.Damage(hit);
            }
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    public static class Trol_SEMan_ModifyHealthRegen_Patch
    {
        /// <summary>
        /// Runs after the game has worked out the multiplier and scales it. A bonus of 0.5 turns 1
        /// into 1.5. It applies only to the local player's SEMan, only for a troll, and only from
        /// state 3.
        /// </summary>
        public static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            if (__instance == Player.m_localPlayer?.GetSEMan() && TrolRace.IsTrol() && BossProgressionManager.GetCurrentProgressionState() >= 3)
            {
                regenMultiplier *= (1f + TrolConfig.RegenMultiplierBonus.Value);
            }
        }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    public static class Trol_Skills_RaiseSkill_Patch
    {
        /// <summary>
        /// Runs before RaiseSkill and scales its factor, for these five skills only, from state 2.
        /// The owner is read from Skills.m_player by reflection, so other players' gains are left
        /// unchanged.
        /// </summary>
        public static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            Player player = Traverse.Create(__instance).Field("m_player").GetValue<Player>();
            if (player != null && player == Player.m_localPlayer && TrolRace.IsTrol() && BossProgressionManager.GetCurrentProgressionState() >= 2)
            {
                if (skillType == Skills.SkillType.Clubs || skillType == Skills.SkillType.Unarmed || 
                    skillType == Skills.SkillType.Axes || skillType == Skills.SkillType.Pickaxes ||
                    skillType == Skills.SkillType.WoodCutting)
                {
                    factor *= TrolConfig.FavoredSkillXPMultiplier.Value;
                }
            }
        }
    }
}
