// Stand-in for the game's own assembly: interim reads of HitData, ItemData and Inventory members that are not on main yet
// (replaced by direct calls once the actor stand-ins are).
using System;
using System.Reflection;
using UnityEngine;

internal static class WorldHit
{
    private static object Field(object target, string name)
    {
        if (target == null)
        {
            return null;
        }
        FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return field != null ? field.GetValue(target) : null;
    }

    internal static int ToolTier(HitData hit)
    {
        object value = Field(hit, "m_toolTier");
        return value != null ? Convert.ToInt32(value) : 0;
    }

    internal static float Damage(HitData hit, string type)
    {
        object value = Field(Field(hit, "m_damage"), type);
        return value != null ? Convert.ToSingle(value) : 0f;
    }

    internal static float Total(HitData hit)
    {
        MethodInfo total = hit != null ? hit.GetType().GetMethod("GetTotalDamage", Type.EmptyTypes) : null;
        return total != null ? Convert.ToSingle(total.Invoke(hit, null)) : 0f;
    }

    internal static Collider HitCollider(HitData hit)
    {
        return Field(hit, "m_hitCollider") as Collider;
    }

    internal static void SetStack(ItemDrop drop, int amount)
    {
        object data = Field(drop, "m_itemData");
        FieldInfo stack = data != null ? data.GetType().GetField("m_stack") : null;
        if (stack != null)
        {
            stack.SetValue(data, amount);
        }
    }

    internal static Inventory NewInventory(string name, int width, int height)
    {
        foreach (ConstructorInfo ctor in typeof(Inventory).GetConstructors())
        {
            if (ctor.GetParameters().Length == 4)
            {
                return (Inventory)ctor.Invoke(new object[] { name, null, width, height });
            }
        }
        return null;
    }
}
