using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // Forge, Kitchen, Fermenter.
    //
    // Everything is driven through the station's own ZNetView RPCs, which is the
    // path the vanilla UI itself takes: "RPC_AddOre", "RPC_AddFuel",
    // "RPC_AddItem", "RPC_RemoveDoneItem", "RPC_Tap". Calling those rather than
    // poking the component directly means the game saves what it expects and the
    // clients see what they expect.
    public abstract class ButlerStation
    {
        public abstract ButlerFamily Family { get; }

        // A station that cannot work right now has to be passed over rather
        // than fed or fuelled.
        public abstract bool Operable { get; }

        public abstract int FreeSlots { get; }

        public abstract bool Accepts(string prefabName);
        public abstract void Add(string prefabName);

        // Something is actually being worked right now.
        public abstract bool HasWork { get; }

        public abstract string FuelPrefab { get; }
        public abstract int FuelWanted { get; }
        public abstract void AddFuel();

        public abstract bool HasOutput { get; }
        public abstract void PullOutput(Vector3 at);

        // How many times the output has to be asked for to empty the station.
        public virtual int OutputPulls { get { return 1; } }

        // Least seconds until something this station holds is spoiled in place.
        public virtual float SecondsToSpoil { get { return float.MaxValue; } }

        public Vector3 Position { get { return Transform.position; } }

        public ZDOID Id
        {
            get
            {
                return (Nview != null && Nview.IsValid()) ? Nview.GetZDO().m_uid : ZDOID.None;
            }
        }

        public bool Alive
        {
            get { return Behaviour != null && Nview != null && Nview.IsValid(); }
        }

        public static ButlerStation From(GameObject go)
        {
            if (go == null) return null;
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return null;

            Smelter smelter = go.GetComponent<Smelter>();
            if (smelter != null) return Fill(new SmelterStation { m_smelter = smelter }, smelter, nview);

            CookingStation cooking = go.GetComponent<CookingStation>();
            if (cooking != null) return Fill(new CookingStationStation { m_cooking = cooking }, cooking, nview);

            Fermenter fermenter = go.GetComponent<Fermenter>();
            if (fermenter != null) return Fill(new FermenterStation { m_fermenter = fermenter }, fermenter, nview);

            return null;
        }

        private static ButlerStation Fill(ButlerStation station, Component behaviour, ZNetView nview)
        {
            station.Behaviour = behaviour;
            station.Nview = nview;
            station.Transform = behaviour.transform;
            return station;
        }

        // Putting an item in may change the station's state, which belongs to
        // whoever owns its ZDO. Claiming first is the difference between the RPC
        // landing and it being silently ignored by a non owner.
        protected void Claim()
        {
            if (Nview != null && Nview.IsValid() && !Nview.IsOwner()) Nview.ClaimOwnership();
        }

        public Component Behaviour;
        public ZNetView Nview;
        public Transform Transform;

        // Private members of the vanilla stations, looked up once. A member that
        // cannot be found answers with the given fallback.
        private static class Vanilla
        {
            public const int CookNotDone = 0;
            public const int CookDone = 1;
            public const int CookBurnt = 2;

            public const int FermentEmpty = 0;
            public const int FermentExposed = 2;
            public const int FermentReady = 3;

            public static bool Call(MethodInfo method, object target, bool fallback)
            {
                return method == null ? fallback : (bool)method.Invoke(target, null);
            }

            public static int CallInt(MethodInfo method, object target, int fallback)
            {
                return method == null ? fallback : Convert.ToInt32(method.Invoke(target, null));
            }

            public static float CallFloat(MethodInfo method, object target, float fallback)
            {
                return method == null ? fallback : Convert.ToSingle(method.Invoke(target, null));
            }

            public static bool Allowed(MethodInfo method, object target, string prefabName)
            {
                if (method == null || string.IsNullOrEmpty(prefabName)) return false;
                return (bool)method.Invoke(target, new object[] { prefabName });
            }

            public static readonly MethodInfo SmelterQueueSize = AccessTools.Method(typeof(Smelter), "GetQueueSize");
            public static readonly MethodInfo SmelterAllowed = AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(string) });
            public static readonly MethodInfo SmelterFuel = AccessTools.Method(typeof(Smelter), "GetFuel");
            public static readonly FieldInfo SmelterHaveRoof = AccessTools.Field(typeof(Smelter), "m_haveRoof");

            public static readonly MethodInfo CookGetSlot = AccessTools.Method(typeof(CookingStation), "GetSlot");
            public static readonly MethodInfo CookEmpty = AccessTools.Method(typeof(CookingStation), "IsEmpty");
            public static readonly MethodInfo CookHaveDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
            public static readonly MethodInfo CookAllowed = AccessTools.Method(typeof(CookingStation), "IsItemAllowed", new[] { typeof(string) });
            public static readonly MethodInfo CookConversion = AccessTools.Method(typeof(CookingStation), "GetItemConversion", new[] { typeof(string) });
            public static readonly MethodInfo CookFuel = AccessTools.Method(typeof(CookingStation), "GetFuel");
            public static readonly MethodInfo CookFireLit = AccessTools.Method(typeof(CookingStation), "IsFireLit");

            public static readonly MethodInfo FermenterStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
            public static readonly MethodInfo FermenterAllowed = AccessTools.Method(typeof(Fermenter), "IsItemAllowed", new[] { typeof(int) });
        }

        private class SmelterStation : ButlerStation
        {
            public Smelter m_smelter;

            public override ButlerFamily Family { get { return ButlerFamily.Forge; } }

            public override bool Operable
            {
                get
                {
                    // A forge that does not need the roof itself is fire and ore.
                    if (!m_smelter.m_requiresRoof) return true;

                    return Vanilla.SmelterHaveRoof == null || (bool)Vanilla.SmelterHaveRoof.GetValue(m_smelter);
                }
            }

            private int Queued { get { return Vanilla.CallInt(Vanilla.SmelterQueueSize, m_smelter, int.MaxValue); } }

            public override int FreeSlots { get { return Mathf.Max(0, m_smelter.m_maxOre - Queued); } }

            public override bool Accepts(string prefabName)
            {
                return Vanilla.Allowed(Vanilla.SmelterAllowed, m_smelter, prefabName);
            }

            public override void Add(string prefabName)
            {
                Claim();
                Nview.InvokeRPC("RPC_AddOre", prefabName, false);
            }

            public override bool HasWork { get { return Queued > 0; } }

            public override string FuelPrefab
            {
                get { return m_smelter.m_fuelItem != null ? m_smelter.m_fuelItem.gameObject.name : null; }
            }

            // Topped up only once ore is waiting and the fuel has dropped below
            // the configured fraction of its maximum.
            public override int FuelWanted
            {
                get
                {
                    if (m_smelter.m_fuelItem == null || m_smelter.m_maxFuel <= 0) return 0;
                    if (!HasWork) return 0;

                    float burning = Vanilla.CallFloat(Vanilla.SmelterFuel, m_smelter, float.MaxValue);
                    if (burning >= m_smelter.m_maxFuel * ButlerConfig.FuelThreshold.Value) return 0;

                    return Mathf.Max(0, Mathf.FloorToInt(m_smelter.m_maxFuel - burning));
                }
            }

            public override void AddFuel()
            {
                Claim();
                Nview.InvokeRPC("RPC_AddFuel");
            }

            // Smelters put out their own output, so there is nothing to pull.
            public override bool HasOutput { get { return false; } }
            public override void PullOutput(Vector3 at) { }
        }

        private class CookingStationStation : ButlerStation
        {
            public CookingStation m_cooking;

            public override ButlerFamily Family { get { return ButlerFamily.Kitchen; } }

            private int SlotCount
            {
                get { return m_cooking.m_slots == null ? 0 : m_cooking.m_slots.Length; }
            }

            // GetSlot writes back its outputs, which the arguments carry in
            // and out the only way that signature offers.
            private bool ReadSlot(int index, out string name, out float cooked, out int status)
            {
                name = null;
                cooked = 0f;
                status = Vanilla.CookNotDone;
                if (Vanilla.CookGetSlot == null) return false;

                object[] args = new object[] { index, null, null, null, null };
                Vanilla.CookGetSlot.Invoke(m_cooking, args);
                name = args[1] as string;
                cooked = Convert.ToSingle(args[2]);
                status = Convert.ToInt32(args[3]);
                return true;
            }

            // A cooking station that needs fire cannot do anything without it.
            public override bool Operable { get { return !m_cooking.m_requireFire || Vanilla.Call(Vanilla.CookFireLit, m_cooking, false); } }

            public override int FreeSlots
            {
                get
                {
                    int free = 0;
                    for (int i = 0; i < SlotCount; i++)
                    {
                        string name;
                        float cooked;
                        int status;
                        if (!ReadSlot(i, out name, out cooked, out status)) return 0;
                        if (string.IsNullOrEmpty(name)) free++;
                    }
                    return free;
                }
            }

            public override bool Accepts(string prefabName)
            {
                return Vanilla.Allowed(Vanilla.CookAllowed, m_cooking, prefabName);
            }

            public override void Add(string prefabName)
            {
                Claim();
                Nview.InvokeRPC("RPC_AddItem", prefabName, false);
            }

            public override bool HasWork { get { return !Vanilla.Call(Vanilla.CookEmpty, m_cooking, true); } }

            public override string FuelPrefab
            {
                get
                {
                    return m_cooking.m_useFuel && m_cooking.m_fuelItem != null ? m_cooking.m_fuelItem.gameObject.name : null;
                }
            }

            public override int FuelWanted
            {
                get
                {
                    if (!m_cooking.m_useFuel || m_cooking.m_fuelItem == null || m_cooking.m_maxFuel <= 0) return 0;
                    if (!HasWork) return 0;

                    float burning = Vanilla.CallFloat(Vanilla.CookFuel, m_cooking, float.MaxValue);
                    if (burning >= m_cooking.m_maxFuel * ButlerConfig.FuelThreshold.Value) return 0;

                    return Mathf.Max(0, Mathf.FloorToInt(m_cooking.m_maxFuel - burning));
                }
            }

            public override void AddFuel()
            {
                Claim();
                Nview.InvokeRPC("RPC_AddFuel");
            }

            public override bool HasOutput { get { return Vanilla.Call(Vanilla.CookHaveDone, m_cooking, false); } }

            public override void PullOutput(Vector3 at)
            {
                Claim();
                Nview.InvokeRPC("RPC_RemoveDoneItem", at, 1);
            }

            // "RPC_RemoveDoneItem" removes one item rather than a named one, so
            // it has to be asked once for each slot the station has.
            public override int OutputPulls { get { return Mathf.Max(1, SlotCount); } }

            // A slot is taken to burn once it has cooked for twice its cook time;
            // slots already burnt are skipped.
            public override float SecondsToSpoil
            {
                get
                {
                    if (Vanilla.CookConversion == null) return float.MaxValue;

                    float soonest = float.MaxValue;
                    for (int i = 0; i < SlotCount; i++)
                    {
                        string prefab;
                        float cooked;
                        int status;
                        if (!ReadSlot(i, out prefab, out cooked, out status)) break;
                        if (string.IsNullOrEmpty(prefab) || status == Vanilla.CookBurnt) continue;

                        CookingStation.ItemConversion conversion =
                            Vanilla.CookConversion.Invoke(m_cooking, new object[] { prefab }) as CookingStation.ItemConversion;
                        if (conversion == null) continue;

                        float left = conversion.m_cookTime * 2f - cooked;
                        if (left < soonest) soonest = left;
                    }
                    return soonest;
                }
            }
        }

        private class FermenterStation : ButlerStation
        {
            public Fermenter m_fermenter;

            public override ButlerFamily Family { get { return ButlerFamily.Kitchen; } }

            private int Status { get { return Vanilla.CallInt(Vanilla.FermenterStatus, m_fermenter, Vanilla.FermentExposed); } }

            // An exposed barrel does not ferment.
            public override bool Operable { get { return Status != Vanilla.FermentExposed; } }

            // One barrel at a time.
            public override int FreeSlots { get { return Status == Vanilla.FermentEmpty ? 1 : 0; } }

            // The Fermenter's test takes the item's stable hash.
            public override bool Accepts(string prefabName)
            {
                if (Vanilla.FermenterAllowed == null || string.IsNullOrEmpty(prefabName)) return false;
                return (bool)Vanilla.FermenterAllowed.Invoke(m_fermenter, new object[] { prefabName.GetStableHashCode() });
            }

            public override void Add(string prefabName)
            {
                Claim();
                Nview.InvokeRPC("RPC_AddItem", prefabName.GetStableHashCode(), false);
            }

            public override bool HasWork { get { return Status != Vanilla.FermentEmpty; } }

            public override string FuelPrefab { get { return null; } }
            public override int FuelWanted { get { return 0; } }
            public override void AddFuel() { }

            public override bool HasOutput { get { return Status == Vanilla.FermentReady; } }

            public override void PullOutput(Vector3 at)
            {
                Claim();
                Nview.InvokeRPC("RPC_Tap");
            }
        }
    }
}
