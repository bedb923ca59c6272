/*
 * Runs a placed refinery that turns flesh and bone into blood essence, with all its stock and
 * timers kept in the networked ZDO. Players feed items through the two switches: TryAdd takes one
 * item from the user's inventory and sends an RPC, and only the view's owner adds the item's
 * value, clamped to capacity. Every second UpdateRefinery refreshes the visuals on every client,
 * then the owner turns elapsed real time into whole seconds of refining, spending blood and bone
 * and spawning one essence per finished cycle. When the piece is destroyed, the owner drops the
 * remaining bone as fragments and empties both stores.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
public class BloodRefineryBehaviour : MonoBehaviour
{
    public Switch m_addMeatSwitch;
    public Switch m_addBoneSwitch;
    public Transform m_outputPoint;
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public GameObject m_haveMeatObject;
    public GameObject m_haveBoneObject;
    public GameObject m_noMeatObject;
    public Animator[] m_animators;
    /// <summary>
    /// These are the capacities and per-essence costs. With the defaults, a cycle of 20 active
    /// seconds spends 5 blood and 2 bone, so a full store of 50 blood and a full store of 20 bone
    /// each last exactly 10 essences.
    /// </summary>
    public float m_maxBlood = 50f;
    public float m_maxBone = 20f;
    public float m_bloodPerEssence = 5f;
    public float m_bonePerEssence = 2f;
    public float m_secPerEssence = 20f;
    public EffectList m_meatAddedEffects;
    public EffectList m_boneAddedEffects;
    public EffectList m_produceEffects;
    public SmokeSpawner m_smokeSpawner;
    /// <summary>
    /// These are the keys under which the ZDO stores the state. The reads and writes below repeat
    /// the same strings as literals, so the constants and the literals must stay equal.
    /// </summary>
    private const string KeyBlood = "RoV_blood";
    private const string KeyBone = "RoV_bone";
    private const string KeyTimer = "RoV_refineTimer";
    private const string KeyAccumulator = "RoV_accTime";
    private const string KeyStartTime = "RoV_startTime";
    private ZNetView m_nview;
    /// <summary>
    /// This is set on each UpdateRefinery tick from the smoke spawner. A blocked chimney makes
    /// IsActive false and so pauses refining.
    /// </summary>
    private bool m_blockedSmoke;

    private void Awake()
    {
        // The view may sit on this object or on a parent. Without a view, or without its ZDO,
        // setup stops here: no switch is wired, no RPC is registered and UpdateRefinery is never
        // scheduled.
        this.m_nview = base.GetComponent<ZNetView>();
        if (this.m_nview == null)
        {
            this.m_nview = base.GetComponentInParent<ZNetView>();
        }
        if (this.m_nview == null || this.m_nview.GetZDO() == null)
        {
            return;
        }
        if (this.m_addMeatSwitch != null)
        {
            this.m_addMeatSwitch.m_onUse = new Switch.Callback(this.OnAddMeat);
            this.m_addMeatSwitch.m_onHover = new Switch.TooltipCallback(this.HoverMeat);
        }
        if (this.m_addBoneSwitch != null)
        {
            this.m_addBoneSwitch.m_onUse = new Switch.Callback(this.OnAddBone);
            this.m_addBoneSwitch.m_onHover = new Switch.TooltipCallback(this.HoverBone);
        }
        // The RPCs are registered on every instance, but the handlers act only on the owner, which
        // is the instance that writes the ZDO.
        this.m_nview.Register<string>("RoV_AddMeat", new Action<long, string>(this.RPC_AddMeat));
        this.m_nview.Register<string>("RoV_AddBone", new Action<long, string>(this.RPC_AddBone));
        WearNTear component = base.GetComponent<WearNTear>();
        if (component == null)
        {
            component = base.GetComponentInParent<WearNTear>();
        }
        if (component != null)
        {
            // Delegate.Combine appends this handler, so destroy handlers that are already attached
            // still run.
            component.m_onDestroyed = (Action)Delegate.Combine(component.m_onDestroyed, new Action(this.OnDestroyed));
        }
        // The first tick comes after one second, then one comes every second. This matches the
        // one-second steps that UpdateRefinery counts.
        base.InvokeRepeating("UpdateRefinery", 1f, 1f);
    }

    /// <summary>
    /// The result is true whenever TryAdd succeeded or the use came with a specific item, even a
    /// rejected one. Only an empty-handed use that adds nothing reports false.
    /// </summary>
    private bool OnAddMeat(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return this.TryAdd(user, item, true) || item != null;
    }

    private bool OnAddBone(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return this.TryAdd(user, item, false) || item != null;
    }

    /// <summary>
    /// Checks run in order: user and inventory, then an item (the one offered or the first usable
    /// one in the inventory), then its value from AswidBloodRefinery, then capacity. Capacity only
    /// rejects a store that is already full, so a store at 48 of 50 still accepts a 5-point item;
    /// the owner's RPC then clamps the total to 50.
    /// </summary>
    private bool TryAdd(Humanoid user, ItemDrop.ItemData item, bool isMeat)
    {
        if (user == null)
        {
            return false;
        }
        Inventory inventory = user.GetInventory();
        if (inventory == null)
        {
            return false;
        }
        if (item == null)
        {
            item = this.FindUsable(inventory, isMeat);
        }
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, isMeat ? ModText.Get("rov_msg_aswid_no_raw_flesh_render") : ModText.Get("rov_msg_aswid_no_bone_grind"), 0, null);
            return false;
        }
        string prefabName = (item.m_dropPrefab != null) ? item.m_dropPrefab.name : null;
        int value = isMeat ? AswidBloodRefinery.BloodValue(prefabName) : AswidBloodRefinery.BoneValue(prefabName);
        if (value <= 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork", 0, null);
            return false;
        }
        float current = isMeat ? this.GetBlood() : this.GetBone();
        float max = isMeat ? this.m_maxBlood : this.m_maxBone;
        if (current >= max)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull", 0, null);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name, 0, null);
        // The item leaves the local inventory before the RPC is sent. The owner values the prefab
        // name again itself and ignores the RPC when that value is not positive.
        inventory.RemoveItem(item, 1);
        this.m_nview.InvokeRPC(isMeat ? "RoV_AddMeat" : "RoV_AddBone", new object[]
        {
            prefabName
        });
        return true;
    }

    /// <summary>
    /// Returns the first item, in inventory order, whose drop prefab has a positive value for the
    /// chosen kind, or null when no item qualifies.
    /// </summary>
    private ItemDrop.ItemData FindUsable(Inventory inventory, bool isMeat)
    {
        foreach (ItemDrop.ItemData itemData in inventory.GetAllItems())
        {
            if (itemData != null && !(itemData.m_dropPrefab == null))
            {
                string name = itemData.m_dropPrefab.name;
                int value = isMeat ? AswidBloodRefinery.BloodValue(name) : AswidBloodRefinery.BoneValue(name);
                if (value > 0)
                {
                    return itemData;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only the owner writes the ZDO; other receivers return here. Blood rises by the item's value
    /// but never past m_maxBlood, so 47 plus 5 becomes 50.
    /// </summary>
    private void RPC_AddMeat(long sender, string prefabName)
    {
        if (!this.m_nview.IsOwner())
        {
            return;
        }
        int bloodValue = AswidBloodRefinery.BloodValue(prefabName);
        if (bloodValue <= 0)
        {
            return;
        }
        this.SetBlood(Mathf.Min(this.m_maxBlood, this.GetBlood() + (float)bloodValue));
        if (this.m_meatAddedEffects != null)
        {
            this.m_meatAddedEffects.Create(base.transform.position, base.transform.rotation, null, 1f, -1, default(ZDOID));
        }
    }

    /// <summary>
    /// Works the same way as RPC_AddMeat but for bone, capped at m_maxBone. Here the added-effect
    /// is parented to this transform.
    /// </summary>
    private void RPC_AddBone(long sender, string prefabName)
    {
        if (!this.m_nview.IsOwner())
        {
            return;
        }
        int boneValue = AswidBloodRefinery.BoneValue(prefabName);
        if (boneValue <= 0)
        {
            return;
        }
        this.SetBone(Mathf.Min(this.m_maxBone, this.GetBone() + (float)boneValue));
        if (this.m_boneAddedEffects != null)
        {
            this.m_boneAddedEffects.Create(base.transform.position, base.transform.rotation, base.transform, 1f, -1, default(ZDOID));
        }
    }

    private void UpdateRefinery()
    {
        if (this.m_nview == null || !this.m_nview.IsValid())
        {
            return;
        }
        // Visuals are refreshed on every client before the owner check, so non-owners still follow
        // the synced ZDO values.
        this.m_blockedSmoke = (this.m_smokeSpawner != null && this.m_smokeSpawner.IsBlocked());
        this.UpdateState();
        if (!this.m_nview.IsOwner())
        {
            return;
        }
        // Real seconds since the last owner tick are added to the stored remainder, and the
        // catch-up is capped at one hour. Each whole second is one refining step and the fraction
        // carries over: 0.4 stored plus 1.7 elapsed gives 2.1, which is two steps with 0.1 saved.
        float accumulated = this.m_nview.GetZDO().GetFloat("RoV_accTime", 0f) + (float)this.GetDeltaTime();
        if (accumulated > 3600f)
        {
            accumulated = 3600f;
        }
        while (accumulated >= 1f)
        {
            accumulated -= 1f;
            // IsActive is checked on every step, so once a cycle empties either store, the
            // remaining seconds are consumed without advancing the timer.
            if (this.IsActive())
            {
                float refineTimer = this.m_nview.GetZDO().GetFloat("RoV_refineTimer", 0f) + 1f;
                // With m_secPerEssence at 20, the twentieth active step resets the timer and
                // converts one batch. The timer lives in the ZDO, so partial progress carries over
                // between ticks and owners.
                if (refineTimer >= this.m_secPerEssence)
                {
                    refineTimer = 0f;
                    this.SetBlood(this.GetBlood() - this.m_bloodPerEssence);
                    this.SetBone(this.GetBone() - this.m_bonePerEssence);
                    this.Produce();
                }
                this.m_nview.GetZDO().Set("RoV_refineTimer", refineTimer);
            }
        }
        this.m_nview.GetZDO().Set("RoV_accTime", accumulated);
    }

    /// <summary>
    /// Spawns one BloodEssence at the output point after playing the produce effects. Nothing
    /// spawns when ObjectDB or the output point is missing.
    /// </summary>
    private void Produce()
    {
        GameObject essencePrefab = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab("BloodEssence") : null;
        if (essencePrefab == null || this.m_outputPoint == null)
        {
            return;
        }
        if (this.m_produceEffects != null)
        {
            this.m_produceEffects.Create(base.transform.position, base.transform.rotation, null, 1f, -1, default(ZDOID));
        }
        ItemDrop component = UnityEngine.Object.Instantiate<GameObject>(essencePrefab, this.m_outputPoint.position, this.m_outputPoint.rotation).GetComponent<ItemDrop>();
        if (component != null)
        {
            // The stack is forced to one, and OnCreateNew sets up the freshly spawned drop.
            component.m_itemData.m_stack = 1;
            ItemDrop.OnCreateNew(component, false);
        }
    }

    /// <summary>
    /// Only the owner drops loot, so the fragments appear once rather than on every client. Bone is
    /// floored into a count of BoneFragments, so 7.6 gives 7; blood is cleared with no drop.
    /// </summary>
    private void OnDestroyed()
    {
        if (this.m_nview == null || !this.m_nview.IsOwner())
        {
            return;
        }
        int boneCount = Mathf.FloorToInt(this.GetBone());
        this.SetBone(0f);
        this.SetBlood(0f);
        if (boneCount <= 0)
        {
            return;
        }
        GameObject bonePrefab = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab("BoneFragments") : null;
        if (bonePrefab == null)
        {
            return;
        }
        for (int i = 0; i < boneCount; i++)
        {
            // Each fragment spawns half a unit up, offset by a random point within 0.3 and turned
            // to a random yaw, so the fragments do not all land on one spot.
            Vector3 position = base.transform.position + (Vector3.up * 0.5f) + UnityEngine.Random.insideUnitSphere * 0.3f;
            Quaternion rotation = Quaternion.Euler(0f, (float)UnityEngine.Random.Range(0, 360), 0f);
            GameObject bone = UnityEngine.Object.Instantiate<GameObject>(bonePrefab, position, rotation);
            ItemDrop.OnCreateNew(bone, false);
        }
    }

    public bool IsActive()
    {
        // The refinery is active only with an unblocked chimney and at least one batch of each
        // input. For example, 4.9 blood against a cost of 5 stays idle.
        return !this.m_blockedSmoke && this.GetBlood() >= this.m_bloodPerEssence && this.GetBone() >= this.m_bonePerEssence;
    }

    /// <summary>
    /// Toggles the optional indicator objects and animator parameters from the current ZDO values.
    /// A null reference is skipped, and animators under inactive objects are left alone.
    /// </summary>
    private void UpdateState()
    {
        bool active = this.IsActive();
        if (this.m_enabledObject != null)
        {
            this.m_enabledObject.SetActive(active);
        }
        if (this.m_disabledObject != null)
        {
            this.m_disabledObject.SetActive(!active);
        }
        if (this.m_haveBoneObject != null)
        {
            this.m_haveBoneObject.SetActive(this.GetBone() > 0f);
        }
        if (this.m_haveMeatObject != null)
        {
            this.m_haveMeatObject.SetActive(this.GetBlood() > 0f);
        }
        if (this.m_noMeatObject != null)
        {
            this.m_noMeatObject.SetActive(this.GetBlood() <= 0f);
        }
        if (this.m_animators == null)
        {
            return;
        }
        foreach (Animator animator in this.m_animators)
        {
            if (!(animator == null) && animator.gameObject.activeInHierarchy)
            {
                animator.SetBool("active", active);
                animator.SetFloat("activef", active ? 1f : 0f);
            }
        }
    }

    private string HoverMeat()
    {
        // Stock is floored for display, so 12.7 of 50 shows as 12/50. Localize then resolves the $
        // keys.
        return Localization.instance.Localize(string.Format("{0} (blood {1}/{2})\n", "$rov_piece_aswid_bloodrefinery_name", Mathf.Floor(this.GetBlood()), this.m_maxBlood) + "[<color=yellow><b>$KEY_Use</b></color>] Render raw flesh");
    }

    private string HoverBone()
    {
        return Localization.instance.Localize(string.Format("{0} (bone {1}/{2})\n", "$rov_piece_aswid_bloodrefinery_name", Mathf.Floor(this.GetBone()), this.m_maxBone) + "[<color=yellow><b>$KEY_Use</b></color>] Grind bone");
    }

    /// <summary>
    /// Returns the wall time elapsed since the stamp in the ZDO and replaces the stamp with now.
    /// With no stamp, the default is now, so the first call returns 0. Because the stamp lives in
    /// the ZDO, the next owner tick counts all time since it was last written.
    /// </summary>
    private double GetDeltaTime()
    {
        DateTime time = ZNet.instance.GetTime();
        DateTime start = new DateTime(this.m_nview.GetZDO().GetLong("RoV_startTime", time.Ticks));
        this.m_nview.GetZDO().Set("RoV_startTime", time.Ticks);
        return (time - start).TotalSeconds;
    }

    private float GetBlood()
    {
        // Both getters read 0 when the view is absent or invalid, so IsActive then sees an empty,
        // inactive refinery.
        if (this.m_nview == null || !this.m_nview.IsValid())
        {
            return 0f;
        }
        return this.m_nview.GetZDO().GetFloat("RoV_blood", 0f);
    }

    private float GetBone()
    {
        if (this.m_nview == null || !this.m_nview.IsValid())
        {
            return 0f;
        }
        return this.m_nview.GetZDO().GetFloat("RoV_bone", 0f);
    }

    private void SetBlood(float value)
    {
        // Writes are clamped at zero, so subtracting a batch never leaves a negative store. Writes
        // are dropped when the view is invalid.
        if (this.m_nview != null && this.m_nview.IsValid())
        {
            this.m_nview.GetZDO().Set("RoV_blood", Mathf.Max(0f, value));
        }
    }

    private void SetBone(float value)
    {
        if (this.m_nview != null && this.m_nview.IsValid())
        {
            this.m_nview.GetZDO().Set("RoV_bone", Mathf.Max(0f, value));
        }
    }
}
}
