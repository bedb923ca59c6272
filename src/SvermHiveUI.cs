using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// How a nest's mouths answer the player's E. Only the local player is
    /// served, and only a Sverm player
    /// (<see cref="SvermVisuals.IsSvermPlayer"/>); anyone else is told the
    /// hive does not know them.
    /// </summary>
    public abstract class SvermHiveMouth : MonoBehaviour, Hoverable, Interactable
    {
        protected abstract string Title { get; }
        protected abstract string Prompt { get; }
        protected abstract bool Use(SvermHiveBehaviour hive, Player player);

        protected SvermHiveBehaviour Hive => GetComponentInParent<SvermHiveBehaviour>();

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return false;
            SvermHiveBehaviour hive = Hive;
            if (hive == null) return false;
            if (!SvermVisuals.IsSvermPlayer(player))
            {
                player.Message(MessageHud.MessageType.Center, ModText.Get("rov_msg_sverm_hive_does_not_know"));
                return true;
            }
            return Use(hive, player);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;
        public string GetHoverName() => Title;
        public string GetHoverText()
        {
            SvermHiveBehaviour hive = Hive;
            if (hive == null) return Title;
            return ModText.Get("rov_hover_sverm_msg", Title,
                SvermHiveReadout.Tank(hive.transform), Prompt);
        }
    }

    /// <summary>
    /// The mouth that eats: turns one stack of food from the carry into
    /// Biomass in the tank.
    /// </summary>
    public class SvermHiveStomach : SvermHiveMouth
    {
        protected override string Title => "$rov_hover_sverm_stomach_title";
        protected override string Prompt => "$rov_hover_sverm_stomach_prompt";
        protected override bool Use(SvermHiveBehaviour hive, Player player) => SvermHiveStore.FeedOneStack(hive, player);
    }
}
