// Stand-in for the game's own assembly: Sadle (the saddle a rider sits on).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Sadle : MonoBehaviour
{
    public string m_attachAnimation = "attach_lox";
}
