/*
 * Runs a debug console command that either acts on the trough nearest the local player or spawns
 * tamed pack animals beside them. The first argument picks the path. "fill" and "now" hand the
 * player to the trough behaviour and return. "wolf", "ulv" and "fenrir" resolve a prefab name from
 * the registration constants, clone that prefab from ZNetScene count times, tame each copy, and
 * bind any RaisedThrall to the nearest trough when one is found.
 */
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Debug command: spawns tamed pack animals in front of the player, or
    /// drives the nearest trough.
    /// </summary>
    public class FenrirPackSpawnCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "fenrirpack";
        public override string Help =>
            "[DEBUG] fenrirpack now [count] - the nearest trough raises its next animals immediately. 'fenrirpack fill' tops up its meat; 'fenrirpack [wolf|ulv|fenrir] [count]' puts animals in front of you directly, roster or no roster.";

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("You must be in-game."); return; }

            // With no arguments the command falls back to spawning two wolves.
            string kind = args.Length > 0 ? args[0].ToLowerInvariant() : "wolf";
            if (kind == "fill") { FenrirMangiatoiaBehaviour.FillNearby(player); return; }

            if (kind == "now")
            {
                int now = 30;
                // int.TryParse writes 0 to now when it fails, so the default of 30 is put back.
                // The clamp then keeps the count between 1 and 30; for example, "now 50" becomes
                // 30.
                if (args.Length > 1 && !int.TryParse(args[1], out now)) now = 30;
                FenrirMangiatoiaBehaviour.ForceNearby(player, Mathf.Clamp(now, 1, 30));
                return;
            }

            string prefabName;
            switch (kind)
            {
                case "wolf": prefabName = FenrirMangiatoia.WolfName; break;
                case "ulv": prefabName = FenrirMangiatoia.UlvName; break;
                case "fenrir": prefabName = FenrirMangiatoia.FenrirName; break;
                default: Console.instance.Print($"'{kind}'? wolf, ulv, fenrir - or now / fill."); return;
            }

            int count = 2;
            // Same rule as above with a default of 2, so "wolf abc" spawns two and "wolf 0" is
            // raised to one.
            if (args.Length > 1 && !int.TryParse(args[1], out count)) count = 2;
            count = Mathf.Clamp(count, 1, 30);

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Console.instance.Print($"No '{prefabName}' in ZNetScene - the chain did not register."); return; }

            // Spawned animals are bound to the nearest trough, if there is one.
            var trough = FenrirMangiatoiaBehaviour.NearestTo(player.transform.position);

            for (int i = 0; i < count; i++)
            {
                // Copies sit evenly on a 3 m circle centred 3 m ahead of the player and 0.5 m up,
                // with the offset in world axes rather than the player's facing. For count 4 the
                // angles are 0, 90, 180 and 270 degrees, giving offsets (3,0,0), (0,0,3), (-3,0,0)
                // and (0,0,-3).
                float angle = i * Mathf.PI * 2f / count;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3f;
                Vector3 at = player.transform.position + player.transform.forward * 3f + offset + Vector3.up * 0.5f;

                var thrall = Object.Instantiate(prefab, at, Quaternion.identity);
                var character = thrall.GetComponent<Character>();
                if (character != null) character.SetTamed(true);
                var monsterAI = thrall.GetComponent<MonsterAI>();
                if (monsterAI != null) monsterAI.MakeTame();

                var raised = thrall.GetComponent<RaisedThrall>();
                if (raised != null && trough != null) raised.Bind(trough.transform.position);
            }

            Console.instance.Print(trough != null
                ? $"{count} {prefabName}, bound to the trough {Mathf.RoundToInt(Vector3.Distance(player.transform.position, trough.transform.position))}m away."
                : $"{count} {prefabName}, bound to nothing - no trough within range.");
        }
    }
}
