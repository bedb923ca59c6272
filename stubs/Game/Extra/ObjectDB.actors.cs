// Stand-in for the game's own assembly: ObjectDB members the actor stand-ins need (until the owner's are on main).
using UnityEngine;

public partial class ObjectDB
{
    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(go => go != null && go.name == name);
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_items.Find(go => go != null && go.name.GetStableHashCode() == hash);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
    }
}
