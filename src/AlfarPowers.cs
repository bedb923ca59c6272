/*
 * Runs the Alfar's hotkey powers from a per-frame Tick. Tick first advances the beam and the
 * helper systems, then, if input is allowed and the player is alive, fires each power whose key
 * went down and whose progression state is reached. Most powers follow the same order: check a
 * string-keyed cooldown, pay Eitr through Pay, act, then record the cooldown with StartCooldown,
 * which also shows a timer icon. Targeting follows the camera's forward direction, and all damage
 * goes through Strike as pure lightning. The beam keeps static state across frames, and two
 * Harmony patches grant Eitr on hits and hold back the pad swing while the beam is drawn.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    // The Alfar powers. Each is unlocked at a world progression state and
    // has its own cooldown. Cooldown timers are kept locally.
    public static class AlfarPowers
    {
        /// <summary>
        /// Maps a cooldown id ("skrid", "kall", "storm", "beam", "kyrr") to the Time.time at which
        /// it expires; an id with no entry counts as ready. Being static, it is shared by every
        /// call into this class.
        /// </summary>
        private static readonly Dictionary<string, float> cooldownUntil =
            new Dictionary<string, float>();

        // Cooldowns live in memory only; clearing them also drops any
        // ongoing Geisli beam, Ljóss-Een and cooldown timer icons.
        public static void ResetCooldowns(Player player)
        {
            cooldownUntil.Clear();
            AlfarMiners.ResetCooldown();
            // StopBeam is called without its flag here, so tearing the beam down does not start a
            // fresh beam cooldown right after the clear.
            StopBeam();
            AlfarArchon.ForceClear(player);
            foreach (string id in AlfarStatusEffects.TimerIds)
            {
                AlfarStatusEffects.ClearTimer(id);
            }
        }

        private static bool Ready(string id)
        {
            // Ready when the id was never started or Time.time has reached the stored expiry; a 5
            // s cooldown started at time 100 is ready again from 105 on.
            return !cooldownUntil.TryGetValue(id, out var until) ||
                   Time.time >= until;
        }

        private static void StartCooldown(string id, float seconds)
        {
            // A new start overwrites the old expiry rather than adding to it.
            cooldownUntil[id] = Time.time + seconds;
            AlfarStatusEffects.ShowTimer(id, seconds);
        }

        private static bool Unlocked(int need)
        {
            // Compares against a numeric progression state; each power unlocks once the state is
            // at least the number passed, and the shown callers use 2 to 8.
            return BossProgressionManager.GetCurrentProgressionState() >= need;
        }

        // ---------------------------------------------------------- utilities

        // Eitr cost after Ljóss-Een's free-power rule. A free Alfar is
        // "Ljóss-Een" — every power is free during Ljóss-Een while
        // freeInArchon is set.
        private static float CostOf(float cost, bool freeInArchon)
        {
            return freeInArchon && AlfarArchon.Active ? 0f : cost;
        }

        /// <summary>
        /// Follows the same rule as CostOf: with the flag set and AlfarArchon active, the
        /// configured cooldown is replaced by AlfarArchon.FreePowerCooldown.
        /// </summary>
        private static float CooldownOf(float cooldown, bool freeInArchon)
        {
            return freeInArchon && AlfarArchon.Active
                ? AlfarArchon.FreePowerCooldown
                : cooldown;
        }

        private static bool Pay(Player player, float cost)
        {
            // A zero or negative cost always succeeds without touching Eitr or showing a message,
            // which is how CostOf's free casts pass through.
            if (cost <= 0f)
            {
                return true;
            }
            // Eitr exactly equal to the cost is enough. When it is short, nothing is spent and
            // false tells the caller to abort, which every shown caller does by returning.
            if (player.GetEitr() < cost)
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_alfar_no_eitr"));
                return false;
            }
            AlfarEitr.Spend(player, cost);
            return true;
        }

        public static void Tick(Player player)
        {
            // These helpers and the beam run every frame before the input gate below, so a held
            // beam can still be stopped and timed effects keep updating while input is blocked or
            // the player is dead.
            AlfarArchon.Tick(player);
            AlfarHeimkall.SyncIcon(player);
            AlfarMiners.Tick(player);
            TickBeam(player);

            if (!RaceInput.Allowed ||
                player.IsDead())
            {
                return;
            }

            // Each key is checked on its own, so several powers can fire in one frame if their
            // keys go down together; the number given to Unlocked is the progression state the
            // power needs.
            if (Unlocked(AlfarPowerConfig.SkridState) &&
                RaceInput.IsDownIgnoringHeldKeys(AlfarPowerConfig.SkridKey.Value))
            {
                Skrid(player);
            }

            if (Unlocked(AlfarPowerConfig.GrafvaettirState) &&
                    RaceInput.IsDownIgnoringHeldKeys(AlfarPowerConfig.GrafvaettirKey.Value))
            {
                AlfarMiners.Throw(player);
            }

            if (Unlocked(AlfarPowerConfig.KallState) &&
                RaceInput.IsDownIgnoringHeldKeys(AlfarPowerConfig.KallKey.Value))
            {
                Kall(player);
            }

            if (Unlocked(AlfarPowerConfig.LjosstormState) &&
                RaceInput.IsDownIgnoringHeldKeys(AlfarPowerConfig.LjosstormKey.Value))
            {
                Ljosstorm(player);
            }

            if (Unlocked(AlfarPowerConfig.KyrrState) &&
                RaceInput.IsDownIgnoringHeldKeys(AlfarPowerConfig.KyrrKey.Value))
            {
                Kyrr(player);
            }

            if (Unlocked(AlfarPowerConfig.SameiningState) &&
                RaceInput.IsDownIgnoringHeldKeys(AlfarPowerConfig.SameiningKey.Value))
            {
                AlfarArchon.TryActivate(player);
            }

            // The two toggle keys are not gated by progression here; ToggleUtsog checks its own
            // unlock and ToggleShield has none.
            if (RaceInput.IsDownIgnoringHeldKeys(AlfarPowerConfig.ToggleShieldKey.Value))
            {
                ToggleShield(player);
            }

            if (RaceInput.IsDownIgnoringHeldKeys(AlfarPowerConfig.ToggleUtsogKey.Value))
            {
                ToggleUtsog(player);
            }
        }

        public static void ToggleShield(Player player)
        {
            // Flips the config entry itself, so any code reading ShieldEnabled sees the new value
            // at once.
            var shieldOn = !AlfarPowerConfig.ShieldEnabled.Value;
            AlfarPowerConfig.ShieldEnabled.Value = shieldOn;
            player.Message(MessageHud.MessageType.Center,
                ModText.Get(shieldOn
                    ? "rov_msg_alfar_shield_on"
                    : "rov_msg_alfar_shield_off"));
        }

        public static void ToggleUtsog(Player player)
        {
            // While locked, the toggle is refused with a message and UtsogEnabled is left
            // unchanged.
            if (!Unlocked(AlfarPowerConfig.UtsogState))
            {
                player.Message(MessageHud.MessageType.Center,
                    ModText.Get("rov_msg_alfar_utsog_locked"));
                return;
            }
            bool utsogOn = !AlfarPowerConfig.UtsogEnabled.Value;
            AlfarPowerConfig.UtsogEnabled.Value = utsogOn;
            player.Message(MessageHud.MessageType.Center,
                ModText.Get(utsogOn
                    ? "rov_msg_alfar_utsog_on"
                    : "rov_msg_alfar_utsog_off"));
        }

        // --------------------------------------------------------- targeting

        private static Transform AimTransform(Player player)
        {
            // Falls back to the player's own transform when no game camera exists, so aiming then
            // follows the body's facing.
            return GameCamera.instance != null
                ? GameCamera.instance.transform
                : player.transform;
        }

        /// <summary>
        /// Reports the first hit along the aim that isn't part of the caster. On a miss, point
        /// stays at the full-range spot and the method returns false. target is null when the hit
        /// collider has no Character parent, such as terrain or a wall.
        /// </summary>
        private static bool Aim(Player player, float range,
            out Vector3 point, out Character target)
        {
            var aim = AimTransform(player);
            var origin = aim.position;
            var direction = aim.forward;
            target = null;
            point = origin + direction * range;

            // RaycastAll returns hits in no guaranteed order, so they are sorted by distance
            // before the nearest is picked; ~0 tests every layer and trigger colliders are
            // skipped.
            var hits = Physics.RaycastAll(origin, direction, range,
                ~0, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits,
                (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // Skipping the caster's own colliders lets the ray pass through the player's body.
                if (hit.collider == null ||
                    hit.collider.GetComponentInParent<Player>() == player)
                {
                    continue;
                }
                point = hit.point;
                target = hit.collider.GetComponentInParent<Character>();
                return true;
            }
            return false;
        }

        private static bool IsHostile(Player player, Character other)
        {
            // Null-safe, so callers can pass an Aim or cast result straight in; it excludes the
            // caster, dead and tamed characters, and anything BaseAI.IsEnemy does not count as the
            // player's enemy.
            return other != null && other != player && !other.IsDead() &&
                   !other.IsTamed() && BaseAI.IsEnemy(player, other);
        }

        public static void Strike(Player attacker, Character target,
            float lightning, Vector3 point)
        {
            // Non-positive damage is dropped, so a zero-valued power or tick sends no hit at all.
            if (target == null || lightning <= 0f)
            {
                return;
            }
            // The hit carries only lightning damage, cannot be dodged or blocked, points from
            // attacker to target and names the player as attacker, which is what the Utsog patch
            // checks before granting Eitr.
            var hit = new HitData();
            hit.m_damage.m_lightning = lightning;
            hit.m_point = point;
            hit.m_dir = (target.transform.position -
                         attacker.transform.position).normalized;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        // Damages every hostile character within radius. Returns true if at
        // least one was struck.
        public static bool Pulse(Player player, float radius, float damage)
        {
            // Each hostile is struck once, through CharactersIn's de-duplication, at its center
            // point and with the full damage; there is no falloff with distance.
            bool struck = false;
            foreach (Character enemy in CharactersIn(player.transform.position, radius))
            {
                if (!IsHostile(player, enemy))
                {
                    continue;
                }
                Strike(player, enemy, damage, enemy.GetCenterPoint());
                struck = true;
            }
            return struck;
        }

        private static IEnumerable<Character> CharactersIn(Vector3 center,
            float radius)
        {
            // A character usually has several colliders, so the set makes each one yield only
            // once. The method is lazy: the overlap query runs only when enumeration starts.
            var seen = new HashSet<Character>();
            foreach (Collider collider in Physics.OverlapSphere(
                center, radius, ~0, QueryTriggerInteraction.Ignore))
            {
                Character character =
                    collider.GetComponentInParent<Character>();
                if (character != null && seen.Add(character))
                {
                    yield return character;
                }
            }
        }

        // --------------------------------------------------------------- Skrid

        private static void Skrid(Player player)
        {
            // Only the cooldown is checked up front; Eitr is paid after a landing point is found,
            // so a blink with nowhere to land costs nothing.
            if (!Ready("skrid"))
            {
                return;
            }

            var aim = AimTransform(player);
            // Starting one metre above the feet keeps the ray off the ground the player stands on.
            // The direction is the full camera forward, pitch included, so looking up or down
            // blinks at an angle.
            var origin = player.transform.position + Vector3.up * 1f;
            var direction = aim.forward;
            var distance = AlfarPowerConfig.SkridDistance.Value;
            var destination = origin + direction * distance;

            // A blocked path stops 0.6 m short of the wall along the ray: with a distance of 10
            // and a wall 4 m away, the player lands 3.4 m out.
            if (NearestHit(player, origin, direction, distance, out var wall))
            {
                destination = wall.point - direction * 0.6f;
            }

            // Looks up to 3 m straight down from the chosen point and places the feet 5 cm above
            // whatever is found there.
            if (NearestHit(player, destination, Vector3.down, 3f,
                    out var ground))
            {
                destination.y = ground.point.y + 0.05f;
            }
            else if (!player.InInterior())
            {
                // Outdoors with no ground within 3 m, the point drops one metre and is raised to
                // 10 cm above terrain height only if that leaves it underground; it is never
                // pulled down to the terrain, so a blink over a drop can end in the air.
                destination.y -= 1f;
                if (ZoneSystem.instance != null)
                {
                    var terrain = ZoneSystem.instance.GetGroundHeight(destination);
                    if (destination.y < terrain)
                    {
                        destination.y = terrain + 0.1f;
                    }
                }
            }
            else
            {
                // Indoors with no floor below, the blink is cancelled before any Eitr or cooldown
                // is spent.
                return;
            }

            if (!Pay(player, AlfarPowerConfig.SkridCost.Value))
            {
                return;
            }

            Teleport(player, destination);
            StartCooldown("skrid", AlfarPowerConfig.SkridCooldown.Value);
            // The effect plays at the starting point, not at the destination.
            AlfarFx.Spawn("fx_JotunWitch_LightningBolt_Explosion", origin);
        }

        /// <summary>
        /// Unlike Aim, this does not sort; it keeps the hit with the smallest distance while
        /// skipping the caster's colliders, and returns false with a default hit when nothing else
        /// lies on the ray.
        /// </summary>
        private static bool NearestHit(Player player, Vector3 origin,
            Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(
                origin, direction, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<Player>() == player)
                {
                    continue;
                }
                if (!found || hit.distance < nearest.distance)
                {
                    nearest = hit;
                    found = true;
                }
            }
            return found;
        }

        private static void Teleport(Player player, Vector3 destination)
        {
            // The private m_body rigidbody, read through Harmony's Traverse, is moved together
            // with the transform so the two agree, and its velocity is zeroed so no momentum
            // carries across the blink.
            var body = Traverse.Create(player).Field("m_body")
                .GetValue<Rigidbody>();
            player.transform.position = destination;
            if (body != null)
            {
                body.position = destination;
                body.linearVelocity = Vector3.zero;
            }
            // m_maxAirAltitude is set to the landing height so it no longer holds the altitude
            // from before the blink.
            Traverse.Create(player).Field("m_maxAirAltitude").SetValue(destination.y);
        }

        // ---------------------------------------------------------------- Kall

        private static void Kall(Player player)
        {
            if (!Ready("kall"))
            {
                return;
            }
            // Eitr is spent and the cooldown started even when no drop is in range; the log line
            // then reports zero.
            if (!Pay(player, AlfarPowerConfig.KallCost.Value))
            {
                return;
            }

            var center = player.GetCenterPoint();
            var pulled = 0;
            var handled = new HashSet<ItemDrop>();
            foreach (Collider collider in Physics.OverlapSphere(
                player.transform.position, AlfarPowerConfig.KallRadius.Value,
                ~0, QueryTriggerInteraction.Ignore))
            {
                // ItemDrop sits on the parent; hitting the child collider
                // should still resolve to the right drop.
                ItemDrop item = collider.GetComponentInParent<ItemDrop>();
                // The set skips a drop already handled through another of its colliders, so each
                // one has its velocity set once.
                if (item == null || !handled.Add(item))
                {
                    continue;
                }

                var body = item.GetComponent<Rigidbody>();
                var view = item.GetComponent<ZNetView>();
                if (body == null || view == null || !view.IsValid())
                {
                    continue;
                }

                // Ownership is claimed before the velocity change so that this client, which sets
                // the velocity, is the one simulating the networked drop.
                view.ClaimOwnership();
                var toward = (center - item.transform.position).normalized;
                body.WakeUp();
                // This is a single velocity set toward the player's center at cast time, not a
                // continuous pull; gravity and collisions take over afterwards.
                body.linearVelocity = toward * AlfarPowerConfig.KallSpeed.Value;
                pulled++;
            }

            StartCooldown("kall", AlfarPowerConfig.KallCooldown.Value);
            Jotunn.Logger.LogInfo($"[Alfar] Kall pulled {pulled} item(s).");
        }

        // ------------------------------------------------------------ Ljósstorm

        private static void Ljosstorm(Player player)
        {
            if (!Ready("storm"))
            {
                return;
            }
            // Passing true lets an active AlfarArchon make the storm free: CostOf returns zero and
            // Pay then always succeeds.
            var cost = CostOf(AlfarPowerConfig.StormCost.Value, true);
            if (!Pay(player, cost))
            {
                return;
            }

            // The hit flag and the target are discarded; on a miss the storm is placed at the full
            // StormRange point along the aim, which can be in mid-air.
            Aim(player, AlfarPowerConfig.StormRange.Value,
                out var point, out var _);

            // The zone is a plain object created only on this client and ends its own life in
            // AlfarStormZone.Update. Setting its fields right after AddComponent is in time,
            // because Unity runs Start later, before the first Update, and Start already reads
            // Radius.
            var zone = new GameObject("AlfarStorm");
            zone.transform.position = point;
            var component = zone.AddComponent<AlfarStormZone>();
            component.Owner = player;
            component.Radius = AlfarPowerConfig.StormRadius.Value;
            component.Seconds = AlfarPowerConfig.StormSeconds.Value;
            component.DamagePerSecond = AlfarPowerConfig.StormDps.Value;

            // A free Alfar skips the long recharge.
            StartCooldown("storm",
                CooldownOf(AlfarPowerConfig.StormCooldown.Value, true));
        }

        // ---------------------------------------------------- Geisli (beam)

        // Gamepad path: the beam is held with the secondary attack while
        // empty-handed, or with anything in hand during Ljóss-Een.
        private static bool PadBeamHeld(Player player)
        {
            // Returns false while RaceInput.RadialOpen is set, so the pad button does not draw the
            // beam then.
            return !RaceInput.RadialOpen &&
                   RaceInput.PadAttackHeld(2) &&
                   (AlfarArchon.Active || RaceInput.EmptyHanded(player));
        }

        // Geisli — an instant, sustained bolt the Alfar holds a button to
        // maintain. A free Alfar has the beam at all times, weapon or not.
        private const float BeamTickSeconds = 0.2f;

        /// <summary>
        /// The core line and the hand effect are made lazily and destroyed by StopBeam; null means
        /// none exists.
        /// </summary>
        private static LineRenderer beamLine;
        private static GameObject beamFx;
        /// <summary>
        /// beamOn marks a running beam, beamStarted feeds the hold cap, and the three next-time
        /// fields throttle damage ticks, hand animation and arc jitter separately.
        /// </summary>
        private static bool beamOn;
        private static float beamStarted;
        private static float beamNextTick;
        private static float beamNextAnim;
        private static float beamNextArcs;

        private static readonly List<LineRenderer> beamArcs =
            new List<LineRenderer>();

        private static void TickBeam(Player player)
        {
            // Uses the held check rather than the key-down check the other powers use, so the beam
            // lasts as long as the key or pad button stays down; losing input or dying also counts
            // as letting go.
            var holding = RaceInput.Allowed && !player.IsDead() &&
                          Unlocked(AlfarPowerConfig.GeisliState) && (
                              RaceInput.IsPressedIgnoringHeldKeys(AlfarPowerConfig.GeisliKey.Value) ||
                              PadBeamHeld(player));
            if (!holding)
            {
                if (beamOn)
                {
                    StopBeam(true);
                }
                return;
            }

            // Start-up runs only on the frame the beam is off, so the cooldown is checked once per
            // beam, not on every frame of an active one.
            if (!beamOn)
            {
                if (!Ready("beam"))
                {
                    return;
                }
                // An Alfar with nothing left in the well can't draw the
                // beam. A free Alfar (Ljóss-Een) can — its power doesn't
                // run on Eitr while it lasts.
                if (player.GetEitr() <= 0f && !AlfarArchon.Active)
                {
                    // With Eitr at or below zero, a cost of 1 can never be paid, so this call only
                    // shows the no-Eitr message and spends nothing.
                    Pay(player, 1f);
                    return;
                }
                beamOn = true;
                beamStarted = Time.time;
                // Setting beamNextTick to now makes the first damage tick land on the first frame,
                // and a beamNextAnim of zero raises the hand at once.
                beamNextTick = Time.time;
                beamNextAnim = 0f;
                StartBeamFx(player);
            }

            // A cap so the beam can't be held forever with no drain cost
            // (a free Alfar still has a held-too-long bound).
            if (Time.time - beamStarted > AlfarPowerConfig.BeamMaxSeconds.Value)
            {
                // Passing BeamMaxSeconds ends the beam and starts its cooldown, whether or not
                // Eitr was being drained.
                StopBeam(true);
                return;
            }

            // Raise the hand again while the beam is held.
            if (Time.time >= beamNextAnim)
            {
                // Re-triggering every 1.6 s keeps the raised-hand pose going for as long as the
                // beam is held.
                beamNextAnim = Time.time + 1.6f;
                RaiseHand(player);
            }

            var aim = AimTransform(player);
            // Draw-origin: the beam leaves the player's right hand; falls
            // back to a point below the eyes if no hand bone is found.
            var hand = AlfarVisuals.RightHand(player);
            var start = hand != null
                ? hand.position
                : player.GetEyePoint() + Vector3.down * 0.35f + aim.forward * 0.5f;
            // Aim runs every frame so the drawn line follows the camera; with no hit, the line
            // ends at BeamRange.
            Aim(player, AlfarPowerConfig.BeamRange.Value,
                out var point, out var target);
            DrawBeam(start, point);

            // The line is drawn every frame, but Eitr and damage are handled only every 0.2 s.
            if (Time.time < beamNextTick)
            {
                return;
            }
            beamNextTick = Time.time + BeamTickSeconds;

            // An Alfar can't hold the beam at zero Eitr — it stops as soon as
            // the well runs dry. A free Alfar doesn't need Eitr at all.
            var cost = CostOf(
                AlfarPowerConfig.BeamCostPerSecond.Value * BeamTickSeconds,
                true);
            // Each tick drains a fifth of the per-second cost, so 10 Eitr per second costs 2 a
            // tick. If the remaining Eitr is below that, the beam stops and its cooldown starts.
            if (cost > 0f)
            {
                if (player.GetEitr() < cost)
                {
                    StopBeam(true);
                    return;
                }
                AlfarEitr.Spend(player, cost);
            }

            // Damage is also a fifth of BeamDps per tick, so 50 per second deals 10 each tick. A
            // tick with no hostile target still spends Eitr but deals nothing and raises no skill.
            if (IsHostile(player, target))
            {
                Strike(player, target,
                    AlfarPowerConfig.BeamDps.Value * BeamTickSeconds, point);
                FormMelee.RaiseSkill(Skills.SkillType.ElementalMagic, BeamTickSeconds);
            }
        }

        // Plays the raised-hand animation while the beam is held; the
        // guardian-power input is suppressed for 3s around the trigger.
        private static void RaiseHand(Player player)
        {
            // Without a ZSyncAnimation, nothing plays and the guardian-power suppression is
            // skipped as well.
            var sync = player.GetComponent<ZSyncAnimation>();
            if (sync == null)
            {
                return;
            }
            RaceInput.SuppressGuardianPowerBriefly(3f);
            sync.SetTrigger("gpower");
        }

        // Spawns the Staff of Lightning's hand-charge particles as a child
        // of the right hand. Re-uses a vanilla prefab (no asset shipping);
        // the FX gets destroyed when the beam stops.
        private static void StartBeamFx(Player player)
        {
            // Anchor the FX to the same hand bone the beam line draws from.
            var hand = AlfarVisuals.RightHand(player);
            if (hand == null || ZNetScene.instance == null)
            {
                return;
            }
            var chargeOrb = ZNetScene.instance.GetPrefab("fx_lightningstaff_charge");
            if (chargeOrb == null)
            {
                return;
            }
            // Parenting to the hand keeps the effect on it, and beamFx holds the instance for
            // StopBeam to destroy. When no hand, scene or prefab is found, the beam runs without
            // this effect.
            beamFx = Object.Instantiate(chargeOrb, hand.position, hand.rotation, hand);
            // Quiet the vanilla sound emitters of the beam FX.
            foreach (var src in beamFx.GetComponentsInChildren<AudioSource>(true))
            {
                // Scales each emitter's own volume to 35 percent, so 0.8 becomes 0.28; the true
                // argument includes inactive children.
                src.volume *= 0.35f;
            }
        }

        // The beam is a core line plus a few jittering arc lines.
        private static LineRenderer NewLine(string name, float width)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            // Each line builds its own material from the Sprites/Default shader, and its end width
            // is half its start, so the beam narrows toward the target.
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.startWidth = width;
            line.endWidth = width * 0.5f;
            line.useWorldSpace = true;
            return line;
        }

        private static void DrawBeam(Vector3 start, Vector3 end)
        {
            var color = AlfarPowerConfig.ArchonColor.Value;

            // The core line and the three arcs are rebuilt on first use after each StopBeam, which
            // clears them.
            if (beamLine == null)
            {
                beamLine = NewLine("AlfarBeam", 0.12f);
                beamLine.positionCount = 2;
            }
            beamLine.startColor = color;
            // Colour is read from ArchonColor each frame, so a config change shows at once; the
            // far end fades to 40 percent alpha.
            beamLine.endColor = new Color(color.r, color.g, color.b, 0.4f);
            beamLine.SetPosition(0, start);
            beamLine.SetPosition(1, end);

            if (beamArcs.Count == 0)
            {
                for (var arc = 0; arc < 3; arc++)
                {
                    var line = NewLine("AlfarBeamArc" + arc, 0.04f);
                    line.positionCount = 9;
                    beamArcs.Add(line);
                }
            }

            // Arc shapes are rerolled at most every 0.05 s, about twenty times a second; between
            // rerolls they keep their old points even while the core line follows the aim.
            if (Time.time >= beamNextArcs)
            {
                beamNextArcs = Time.time + 0.05f;
                var span = end - start;
                foreach (var line in beamArcs)
                {
                    line.startColor = new Color(1f, 1f, 1f, 0.9f);
                    line.endColor = new Color(color.r, color.g, color.b, 0.2f);
                    for (var point = 0; point < line.positionCount; point++)
                    {
                        // With nine points, t steps by 1/8 along the beam, so point 4 sits at the
                        // midpoint. Only the seven inner points are offset, by up to 0.35 m, so
                        // every arc starts and ends on the beam.
                        var t = point / (float)(line.positionCount - 1);
                        var pos = start + span * t;
                        if (point > 0 && point < line.positionCount - 1)
                        {
                            pos += Random.insideUnitSphere * 0.35f;
                        }
                        line.SetPosition(point, pos);
                    }
                }
            }
        }

        private static void StopBeam(bool startCooldown = false)
        {
            // Every visual is torn down whether or not the beam was on, so the method can be
            // called when nothing is drawn.
            if (beamLine != null)
            {
                Object.Destroy(beamLine.sharedMaterial);
                Object.Destroy(beamLine.gameObject);
                beamLine = null;
            }
            foreach (var arc in beamArcs)
            {
                if (arc != null)
                {
                    Object.Destroy(arc.sharedMaterial);
                    Object.Destroy(arc.gameObject);
                }
            }
            beamArcs.Clear();
            if (beamFx != null)
            {
                Object.Destroy(beamFx);
                beamFx = null;
            }
            // Cooldown starts only when a HELD beam ends — releasing the
            // Geisli key or running out of Eitr.
            if (beamOn && startCooldown)
            {
                StartCooldown("beam",
                    CooldownOf(AlfarPowerConfig.BeamCooldown.Value, true));
            }
            // beamOn is cleared only after the cooldown check, because that check relies on it to
            // tell a running beam from an idle one.
            beamOn = false;
        }

        // --------------------------------------------------------------- Kyrr

        private static void Kyrr(Player player)
        {
            if (!Ready("kyrr"))
            {
                return;
            }

            // A sphere cast along the aim so the player doesn't have to line
            // up exactly on the body; the nearest hostile wins.
            var aim = AimTransform(player);
            Character target = null;
            var nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.SphereCastAll(
                aim.position, 0.8f, aim.forward,
                AlfarPowerConfig.StasisRange.Value, ~0,
                QueryTriggerInteraction.Ignore))
            {
                Character character =
                    hit.collider.GetComponentInParent<Character>();
                // IsHostile skips non-characters, the caster, allies and the dead. The distance
                // test keeps the closest hit, because SphereCastAll returns hits in no guaranteed
                // order.
                if (!IsHostile(player, character) ||
                    hit.distance >= nearest)
                {
                    continue;
                }
                target = character;
                nearest = hit.distance;
            }
            // With no target, nothing is paid and no cooldown starts.
            if (target == null)
            {
                return;
            }
            if (!Pay(player, AlfarPowerConfig.StasisCost.Value))
            {
                return;
            }

            var seconds = target.IsBoss()
                ? AlfarPowerConfig.StasisBossSeconds.Value
                : AlfarPowerConfig.StasisSeconds.Value;
            // On an already frozen target this only resets its timer, but the Eitr and the
            // cooldown are still spent.
            AlfarStasis.Apply(target, seconds);
            StartCooldown("kyrr",
                AlfarPowerConfig.StasisCooldown.Value);
            AlfarFx.Spawn("fx_JotunWitch_LightningBolt_Explosion",
                target.GetCenterPoint());
        }

        // ----------------------------------------------------- Utsog (active aura)

        // Every hit the local Alfar lands on an untamed non-player creature
        // grants Eitr equal to a configurable percentage of the damage dealt.
        [HarmonyPatch(typeof(Character), "ApplyDamage", new[] {
            typeof(HitData), typeof(bool), typeof(bool),
            typeof(HitData.DamageModifier)
        })]
        public static class Alfar_Utsog_Patch
        {
            // Runs after ApplyDamage; __0 is the HitData argument by position. Damage to players
            // never grants Eitr.
            public static void Postfix(Character __instance, HitData __0)
            {
                if (__instance == null || __0 == null || __instance is Player)
                {
                    return;
                }
                var local = Player.m_localPlayer;
                // Only hits by the local player count, and that player must be an Alfar, have
                // reached state 3 and have Utsog switched on; tamed creatures give nothing.
                if (local == null || __0.GetAttacker() != local ||
                    !AlfarVisuals.IsAlfarPlayer(local) ||
                    !AlfarPowers.Unlocked(AlfarPowerConfig.UtsogState) ||
                    !AlfarPowerConfig.UtsogEnabled.Value ||
                    __instance.IsTamed())
                {
                    return;
                }

                // The gain is the hit's total damage times UtsogPercent over 100, so 40 damage at
                // 10 percent returns 4 Eitr. The AlfarStasis prefix on the same method clears the
                // damage of a frozen creature first, so hits on it give no Eitr.
                var gain = __0.GetTotalDamage() *
                    AlfarPowerConfig.UtsogPercent.Value / 100f;
                if (gain > 0f)
                {
                    local.AddEitr(gain);
                }
            }
        }

        // While the gamepad beam is held, the local Alfar's secondary attack
        // is swallowed so the swing doesn't fire alongside the beam.
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        public static class Alfar_GeisliPadKick_Patch
        {
            public static bool Prefix(Humanoid __instance,
                bool secondaryAttack, ref bool __result)
            {
                // Only the local player's secondary attack is affected, and only while PadBeamHeld
                // is true and state 6 is reached; every other case returns true and leaves the
                // attack alone.
                if (!secondaryAttack ||
                    __instance != Player.m_localPlayer ||
                    !(__instance is Player player) ||
                    !AlfarVisuals.IsAlfarPlayer(player) ||
                    !AlfarPowers.Unlocked(AlfarPowerConfig.GeisliState) ||
                    !AlfarPowers.PadBeamHeld(player))
                {
                    return true;
                }
                // Returning false skips the game's StartAttack, and __result set to false reports
                // that no attack began.
                __result = false;
                return false;
            }
        }
    }
}
