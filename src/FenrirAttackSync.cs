/*
 * Shares Fenring form attacks and flames between clients through two keys on the local player's
 * ZDO. Publish writes the attack as a string, and PublishFire writes the flames as a bool.
 * RemoteFenrirAnimator, on each client's copy of a form model, polls both keys every Update. A new
 * attack string fires the matching trigger on the form Animator and plays the attached sound, and
 * a change in the fire flag spawns or removes the flames and sets attack_fire. Update must call
 * ReplayAttack before ReplayFire, because only ReplayAttack assigns nview and ReplayFire returns
 * early while it is null.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Shares Fenrir form attacks and flames with other clients through the
    /// local player's ZDO.
    /// </summary>
    public static class FenrirAttackSync
    {
        public const string Key = "RacesOfValheim_FenrirAttack";
        /// <summary>
        /// Static counter shared by every Publish call and never reset, so two claws in a row are
        /// written as e.g. "attack_claw0#3" and then "attack_claw0#4", and readers see a changed
        /// value.
        /// </summary>
        private static int seq;

        public static GameObject SpawnFlames(Player player)
        {
            // Returns null when there is no player, no scene or no prefab; ReplayFire then keeps
            // flames null and tries again on a later frame while the flag is still on.
            if (player == null || ZNetScene.instance == null) return null;
            GameObject fxPrefab = ZNetScene.instance.GetPrefab("fx_fenring_flames");
            if (fxPrefab == null) return null;

            // Spawned 1.5 units up and one unit along the facing (forward is a unit vector),
            // parented to the player so it follows the player's movement and turning.
            GameObject fx = Object.Instantiate(fxPrefab,
                player.transform.position + Vector3.up * 1.5f + player.transform.forward,
                player.transform.rotation, player.transform);

            // Lengthen the particles' lifetime a little.
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>())
            {
                // The main module is a struct handle whose setters write into the particle system,
                // so setting it through this local changes the system: a 2 s lifetime becomes 2.4
                // s.
                var main = ps.main;
                main.startLifetimeMultiplier *= 1.20f;
            }
            return fx;
        }

        public const string FireKey = "RacesOfValheim_FenrirFire";

        /// <summary>Publishes whether the local player's flames are on, via the ZDO.</summary>
        public static void PublishFire(bool on)
        {
            Player local = Player.m_localPlayer;
            ZNetView nview = local != null ? local.GetComponent<ZNetView>() : null;
            // Does nothing without a local player or a valid view.
            if (nview == null || !nview.IsValid()) return;
            // Only the latest value is stored, so readers see the current state and not each
            // toggle.
            nview.GetZDO().Set(FireKey, on);
        }

        /// <summary>
        /// Publishes an attack trigger through the player ZNetView's ZDO. A
        /// sequence number makes repeated triggers distinct; optional sound
        /// names ride along.
        /// </summary>
        public static void Publish(string trigger, params string[] sfx)
        {
            Player local = Player.m_localPlayer;
            ZNetView nview = local != null ? local.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return;
            // Incremented only after the validity check, so a skipped publish uses no number.
            seq++;
            string v = trigger + "#" + seq;
            // Publish("attack_claw0", "a", "b") with seq 4 gives "attack_claw0#4#a|b"; with no
            // sounds it gives "attack_jump#5".
            if (sfx != null && sfx.Length > 0) v += "#" + string.Join("|", sfx);
            nview.GetZDO().Set(Key, v);
        }
    }

    /// <summary>
    /// Replays a remote player's claw, taunt and jump, and the flames, on this
    /// client's form model. See FenrirAttackSync.
    /// </summary>
    public class RemoteFenrirAnimator : MonoBehaviour
    {
        private Player player;
        private Animator playerAnim;
        private Animator formAnim;
        private ZNetView nview;
        /// <summary>
        /// Null until the first read; it holds the last attack string already handled.
        /// </summary>
        private string lastAttack;
        private GameObject flames;
        private readonly FormLocomotion locomotion = new FormLocomotion();

        private void OnDestroy()
        {
            if (flames != null) Destroy(flames);
        }

        private void Update()
        {
            // Player and both Animators are looked up lazily and retried every frame until found.
            if (player == null) player = GetComponentInParent<Player>();
            if (player == null) return;

            if (formAnim == null)
                formAnim = GetComponent<Animator>() ?? GetComponentInChildren<Animator>();
            if (playerAnim == null)
            {
                Transform visual = player.transform.Find("Visual");
                if (visual != null) playerAnim = visual.GetComponent<Animator>();
            }
            if (formAnim == null || playerAnim == null) return;

            ReplayAttack();
            ReplayFire();

            locomotion.Mirror(formAnim, playerAnim, player);
        }

        private void ReplayFire()
        {
            if (nview == null || !nview.IsValid()) return;
            // False while the key has never been set.
            bool on = nview.GetZDO().GetBool(FenrirAttackSync.FireKey);

            // Only the flames and the animation are replayed here; no damage.
            if (on && flames == null)
            {
                flames = FenrirAttackSync.SpawnFlames(player);
                FenrirCreatureSound.PlayFireRoar(player.transform.position);
            }
            else if (!on && flames != null)
            {
                Destroy(flames);
                flames = null;
            }

            // The Bool is set only if the controller declares attack_fire; models without it are
            // left alone.
            foreach (AnimatorControllerParameter p in formAnim.parameters)
                if (p.type == AnimatorControllerParameterType.Bool &&
                    p.name == "attack_fire")
                {
                    formAnim.SetBool("attack_fire", on);
                    return;
                }
        }

        /// <summary>Names are prefab names in the Cache, or @Name for a howl.</summary>
        private void PlayAttackSound(string[] names)
        {
            foreach (string n in names)
            {
                // "@Fenring" plays PlayHowl("Fenring"). Names missing from the Cache are skipped,
                // the first playable one ends the loop, and if none is found nothing plays.
                if (n.StartsWith("@"))
                {
                    FenrirCreatureSound.PlayHowl(n.Substring(1), player.transform.position);
                    return;
                }
                GameObject p = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(n);
                if (p != null) { FenrirCreatureSound.Spawn(p, player.transform.position); return; }
            }
        }

        private void ReplayAttack()
        {
            if (nview == null) nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            string v = nview.GetZDO().GetString(FenrirAttackSync.Key);
            // The first read only records a baseline, so an attack published before this client
            // started watching is not replayed.
            if (lastAttack == null) { lastAttack = v; return; }
            if (string.IsNullOrEmpty(v) || v == lastAttack) return;
            lastAttack = v;

            // parts[0] is the trigger, parts[1] the counter and parts[2] the sound list, e.g.
            // "attack_taunt#7#@Fenring" fires attack_taunt and plays a howl.
            string[] parts = v.Split('#');
            string attack = parts[0];
            if (parts.Length > 2) PlayAttackSound(parts[2].Split('|'));

            // The trigger is set only when a Trigger parameter with that exact name exists.
            foreach (AnimatorControllerParameter p in formAnim.parameters)
                if (p.type == AnimatorControllerParameterType.Trigger && p.name == attack)
                {
                    formAnim.SetTrigger(attack);
                    return;
                }
        }
    }
}
