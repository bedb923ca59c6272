// Stand-in for the Jotunn mod library: CustomStatusEffect.
using BepInEx;
using Jotunn.Utils;

namespace Jotunn.Entities
{
    public partial class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public BepInPlugin SourceMod { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            // The fixReference argument is ignored here; Jotunn stores it.
            StatusEffect = statusEffect;
            SourceMod = ModSource.FromCaller();
        }
    }
}
