/*
 * Runs one Ljósstorm as its own scene object. AlfarPowers creates it and sets its owner and tuning
 * fields; Update then deals lightning through AlfarPowers.Strike every half second until the
 * duration passes or the owner is gone, and the object then destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RacesOfValheim
{
    // A lingering Ljósstorm. Spawns at the cast point and strikes every
    // hostile character inside on each tick until its timer runs out.
    public class AlfarStormZone : MonoBehaviour
    {
        /// <summary>
        /// Each tick deals DamagePerSecond times 0.5, so 20 per second strikes each enemy for 10
        /// every tick.
        /// </summary>
        private const float TickSeconds = 0.5f;

        public Player Owner;
        public float Radius;
        public float Seconds;
        public float DamagePerSecond;

        private float born;
        private float nextTick;
        private Light glow;

        private void Start()
        {
            born = Time.time;
            glow = gameObject.AddComponent<Light>();
            glow.color = AlfarPowerConfig.ArchonColor.Value;
            // The light reaches 1.5 times the damage radius.
            glow.range = Radius * 1.5f;
            glow.intensity = 2f;
        }

        private void Update()
        {
            // An owner that no longer exists ends the storm early.
            if (Owner == null || Time.time - born >= Seconds)
            {
                Destroy(gameObject);
                return;
            }
            // nextTick starts at zero, so the first tick lands on the first Update.
            if (Time.time < nextTick)
            {
                return;
            }
            nextTick = Time.time + TickSeconds;

            var hit = false;
            var struck = new HashSet<Character>();
            foreach (Collider collider in Physics.OverlapSphere(
                transform.position, Radius, ~0, QueryTriggerInteraction.Ignore))
            {
                Character enemy =
                    collider.GetComponentInParent<Character>();
                if (enemy == null || enemy == Owner || enemy.IsDead() ||
                    enemy.IsTamed() || !BaseAI.IsEnemy(Owner, enemy) ||
                    !struck.Add(enemy))
                {
                    continue;
                }
                AlfarPowers.Strike(Owner, enemy,
                    DamagePerSecond * TickSeconds, enemy.GetCenterPoint());
                hit = true;
            }
            // The local caster gains Elemental Magic skill for each tick
            // that strikes something.
            if (hit && Owner == Player.m_localPlayer)
            {
                FormMelee.RaiseSkill(Skills.SkillType.ElementalMagic, TickSeconds);
            }

            // Keep the visual sparks coming for the whole duration.
            var scatter = Random.insideUnitCircle * Radius;
            AlfarFx.Spawn("fx_JotunWitch_LightningBolt_Explosion",
                transform.position + new Vector3(scatter.x, 0f, scatter.y));
        }
    }
}
