/*
 * Gives a built piece an absorbing pool that soaks damage before the piece's own damage handling
 * sees it. A Harmony prefix on WearNTear.ApplyDamage routes each hit through Absorb, and Update
 * refills the pool between hits.
 */
using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
    // per-piece shield for defence pieces and modules: an absorbing pool that refills
    // once no hit has landed for a while
    public class AlfarPieceShield : MonoBehaviour
    {
        public float Max, Shield;
        float lastHit = -999f;

        void Update()
        {
            // Refill is 1% of Max per second, and it only starts five seconds after the last
            // absorbed hit. With Max 200 that is 2 points per second, so an empty pool fills in
            // 100 seconds.
            if (Shield >= Max || Time.time - lastHit < 5f) return;
            Shield = Mathf.Min(Max, Shield + Max * 0.01f * Time.deltaTime);
        }

        // spends the shield against an incoming hit, returns the damage that gets through
        public float Absorb(float damage)
        {
            // Zero or negative damage passes straight through and does not restart the refill
            // delay. Otherwise, with Shield 30 and damage 50, the pool drops to 0 and 20 gets
            // through.
            if (damage <= 0f) return damage;
            lastHit = Time.time;
            var taken = Mathf.Min(Shield, damage);
            Shield -= taken;
            return damage - taken;
        }

        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        public static class Alfar_PieceShield_Patch
        {
            /// <summary>
            /// The first argument is passed by ref, so the piece only takes what the pool did not
            /// soak. Pieces without the component keep the full damage.
            /// </summary>
            public static void Prefix(WearNTear __instance, ref float __0)
            {
                var shield = __instance != null ? __instance.GetComponent<AlfarPieceShield>() : null;
                if (shield != null) __0 = shield.Absorb(__0);
            }
        }
    }
}
