// Stand-in for the Jotunn mod library: ModRegistry (what each mod added through the managers).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn.Utils
{
    public static partial class ModRegistry
    {
        public static IEnumerable<CustomStatusEffect> GetStatusEffects(string modGuid)
        {
            return ItemManager.Instance.StatusEffects
                .Where(se => se.SourceMod != null && se.SourceMod.GUID == modGuid)
                .ToList();
        }
    }
}
