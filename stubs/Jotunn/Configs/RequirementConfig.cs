// Stand-in for the Jotunn mod library: RequirementConfig.
using UnityEngine;

namespace Jotunn.Configs
{
    public partial class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        // The game's requirement, with the item looked up by prefab name (null when it is not known).
        public Piece.Requirement GetRequirement()
        {
            // The item is looked up at once, and a missing item drops the requirement. Jotunn
            // instead puts in a mock item that it resolves later.
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Item);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                Logger.LogWarning("Requirement item '" + Item + "' not found.");
                return null;
            }
            return new Piece.Requirement
            {
                m_resItem = itemDrop,
                m_amount = Amount,
                m_amountPerLevel = AmountPerLevel,
                m_recover = Recover
            };
        }

        public static Piece.Requirement[] GetRequirements(RequirementConfig[] configs)
        {
            var list = new System.Collections.Generic.List<Piece.Requirement>();
            if (configs != null)
            {
                foreach (RequirementConfig config in configs)
                {
                    Piece.Requirement requirement = config?.GetRequirement();
                    if (requirement != null)
                    {
                        list.Add(requirement);
                    }
                }
            }
            return list.ToArray();
        }
    }
}
