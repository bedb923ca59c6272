// Stand-in for the game's own assembly: DropOnDestroyed (what an object leaves behind when it is destroyed).
using System;
using UnityEngine;

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    internal void OnDestroyed()
    {
        DropTable.Spawn(m_dropWhenDestroyed.GetDropList(), transform.position);
    }
}
