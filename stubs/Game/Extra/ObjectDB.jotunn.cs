// Stand-in for the game's own assembly: ObjectDB members the Jotunn stand-in needs (until the owner's are on main).
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
}
