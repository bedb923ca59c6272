// Stand-in for the Jotunn mod library: GUIManager (the front canvas, the game's font, input blocking).
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        private static GUIManager instance;

        public static GUIManager Instance => instance ?? (instance = new GUIManager());

        private static GameObject customGUIFront;

        // The canvas mods put their windows on, in front of the game's own.
        public static GameObject CustomGUIFront
        {
            get
            {
                if (customGUIFront == null)
                {
                    customGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
                    Object.DontDestroyOnLoad(customGUIFront);
                }
                return customGUIFront;
            }
        }

        private Font averiaSerifBold;

        public Font AveriaSerifBold => averiaSerifBold ?? (averiaSerifBold = new Font { name = "AveriaSerifLibre-Bold" });

        private static int inputBlocks;

        // True while a mod's window holds the input away from the game.
        public static bool IsInputBlocked => inputBlocks > 0;

        public static void BlockInput(bool state)
        {
            if (state)
            {
                inputBlocks++;
            }
            else if (inputBlocks > 0)
            {
                inputBlocks--;
            }
        }
    }
}
