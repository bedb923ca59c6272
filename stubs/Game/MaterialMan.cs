// Stand-in for the game's own assembly: MaterialMan (holds the material property block; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    private MaterialPropertyBlock m_propertyBlock;

    private void Awake()
    {
        instance = this;
        m_propertyBlock = new MaterialPropertyBlock();
    }
}
