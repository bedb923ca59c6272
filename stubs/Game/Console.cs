// Stand-in for the game's own assembly: Console, the game's command console. Print writes to standard output.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Print(string text)
    {
        AddString(text);
    }

    // Runs a typed line through the command registry.
    public bool TryRunCommand(string line)
    {
        return RunLine(line);
    }
}
