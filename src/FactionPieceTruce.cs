using HarmonyLib;
using UnityEngine;

namespace RacesOfValheim
{
  // FactionHostilityPatch keeps mobs out of a *player's* way. This is the
  // same rule for structures: a mob allied with the race that built a
  // piece does not damage it.
  public static class FactionPieceTruce
  {
    // ZDO key holding the race of the piece's builder.
    public const string BuilderRaceKey = "RacesOfValheim_BuilderRace";

    // True when `monster` must not take this piece down.
    public static bool Protects(GameObject pieceObject, Character monster)
    {
      if (!FactionsConfig.Hostility || pieceObject == null || monster == null)
      {
        return false;
      }

      if (monster.IsPlayer() || monster.IsTamed())
      {
        return false;
      }

      ZNetView nview = pieceObject.GetComponentInParent<ZNetView>();
      if (nview == null || !nview.IsValid())
      {
        return false;
      }

      string builderRace = nview.GetZDO().GetString(BuilderRaceKey, "");
      if (string.IsNullOrEmpty(builderRace))
      {
        return false;
      }

      if (!FactionHostilityPatch.IsAlliedMob(builderRace, monster.gameObject.name))
      {
        return false;
      }

      // A mob holding a grudge against the builder no longer spares the piece.
      long creator = nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
      if (creator != 0L)
      {
        foreach (Player player in Player.GetAllPlayers())
        {
          if (player.GetPlayerID() == creator && RaceGrudge.Holds(monster, player))
          {
            return false;
          }
        }
      }

      return true;
    }

    private static void Stamp(ZNetView nview)
    {
      Player local = Player.m_localPlayer;
      if (local == null)
      {
        return;
      }
      string race = FactionHostilityPatch.GetPlayerRace(local);
      if (string.IsNullOrEmpty(race))
      {
        return;
      }
      nview.GetZDO().Set(BuilderRaceKey, race);
    }

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    public static class Faction_PieceSetCreator_Patch
    {
      public static void Postfix(Piece __instance, long uid)
      {
        if (__instance == null || Player.m_localPlayer == null)
        {
          return;
        }
        if (uid != Player.m_localPlayer.GetPlayerID())
        {
          return;
        }
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
        {
          return;
        }
        Stamp(nview);
      }
    }

    // Stamps pieces the local player built earlier that carry no race yet.
    [HarmonyPatch(typeof(Piece), "Awake")]
    public static class Faction_PieceAwake_Patch
    {
      public static void Postfix(Piece __instance)
      {
        Player local = Player.m_localPlayer;
        if (__instance == null || local == null)
        {
          return;
        }
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
        {
          return;
        }
        ZDO zdo = nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_creator, 0L) != local.GetPlayerID())
        {
          return;
        }
        if (!string.IsNullOrEmpty(zdo.GetString(BuilderRaceKey, "")))
        {
          return;
        }
        Stamp(nview);
      }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    public static class Faction_PieceDamage_Patch
    {
      public static bool Prefix(WearNTear __instance, HitData hit)
      {
        if (hit == null)
        {
          return true;
        }

        Character attacker = hit.GetAttacker();

        return !Protects(__instance.gameObject, attacker);
      }
    }
  }
}
