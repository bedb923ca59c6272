using HarmonyLib;
using Logger = Jotunn.Logger;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace RacesOfValheim
{
    // Ravager Strain's attacks - bite, ram, ground slam and taunt.
    //
    // Their animation triggers and damage are read at runtime off the SeekerBrute
    // attack items, so the numbers follow whatever the game ships.
    public static class SvermRavagerAttacks
    {
        public struct Profile
        {
            public string Trigger;
            public HitData.DamageTypes Damage;
            public float Angle;
            public float PushForce;
            public int ToolTier;
            // The item's shared data itself, for its start, hit and trigger effects.
            public ItemDrop.ItemData.SharedData Shared;
        }

        // The damage one hit of the profile deals: the item's own damage as read.
        public static HitData.DamageTypes DamageFor(Player player, Profile profile) => profile.Damage;

        static Profile bite, ram, slam, taunt;
        static bool read;

        public static Profile Bite
        {
            get { EnsureRead(); return bite; }
        }
        public static Profile Ram
        {
            get { EnsureRead(); return ram; }
        }
        public static Profile Slam
        {
            get { EnsureRead(); return slam; }
        }
        public static Profile Taunt
        {
            get { EnsureRead(); return taunt; }
        }

        static void EnsureRead()
        {
            if (read) return;
            read = true;

            bite  = ReadOne("SeekerBrute_bite");
            ram   = ReadOne("SeekerBrute_ram");
            slam  = ReadOne("SeekerBrute_groundslam");
            taunt = ReadOne("SeekerBrute_Taunt");
        }

        static Profile ReadOne(string sourcePrefabName)
        {
            GameObject src = PrefabManager.Cache.GetPrefab<GameObject>(sourcePrefabName);
            var item = src != null ? src.GetComponent<ItemDrop>() : null;
            var shared = item != null ? item.m_itemData?.m_shared : null;
            if (shared == null)
            {
                Logger.LogWarning($"[Sverm] No '{sourcePrefabName}' to read Ravager Strain damage from; that attack will land for nothing.");
                return default;
            }

            var p = new Profile { Trigger = shared.m_attack?.m_attackAnimation ?? "", Damage = shared.m_damages,
                Angle = shared.m_attack?.m_attackAngle ?? 0f, PushForce = shared.m_attackForce,
                ToolTier = shared.m_toolTier, Shared = shared };
            Logger.LogInfo($"[Sverm] Ravager Strain reads '{p.Trigger}' off '{sourcePrefabName}' - {DumpDamage(p.Damage)}.");
            return p;
        }

        static string DumpDamage(HitData.DamageTypes d) =>
            $"blunt={d.m_blunt:0.#} slash={d.m_slash:0.#} pierce={d.m_pierce:0.#} "
            + $"chop={d.m_chop:0.#} pickaxe={d.m_pickaxe:0.#}";
    }
}
