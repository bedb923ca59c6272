// Stand-in for the game's own assembly: interim calls through interfaces whose members are not on main yet
// (IDestructible.Damage, Interactable.Interact); replaced by direct calls once they are.
using System.Reflection;

public partial class Projectile
{
    public static void DamageTarget(IDestructible destructible, HitData hit)
    {
        MethodInfo damage = destructible.GetType().GetMethod("Damage", new[] { typeof(HitData) });
        if (damage != null)
        {
            damage.Invoke(destructible, new object[] { hit });
        }
    }
}

public partial class Player
{
    private bool InteractWith(Interactable interactable, bool hold, bool alt)
    {
        if (interactable == null)
        {
            return false;
        }
        MethodInfo interact = interactable.GetType().GetMethod("Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
        return interact != null && (bool)interact.Invoke(interactable, new object[] { this, hold, alt });
    }
}
