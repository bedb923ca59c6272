/*
 * Holds fixed per-race eye offsets, rotations and size, looked up by race name, the player's sex
 * and the side of the face. Each race maps to four Eye entries in the order the existing comment
 * gives. A race without an entry gets one shared Eye whose offsets and rotations are zero and
 * whose size is 1.
 */
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>
    /// Per-race eye adjustments, chosen by sex and side.
    /// </summary>
    public static class RaceEyeTuning
    {
        public sealed class Eye
        {
            public float Forward, Height, Separation;
            public float RotX, RotY, RotZ;
            /// <summary>
            /// Size is the only field that does not default to zero.
            /// </summary>
            public float Size = 1f;
        }

        // { male side < 0, male side >= 0, female side < 0, female side >= 0 }
        private static readonly Eye Untouched = new Eye();

        /// <summary>
        /// Keys match exactly, so race names must be passed with this casing.
        /// </summary>
        private static readonly Dictionary<string, Eye[]> tunings = new Dictionary<string, Eye[]>
        {
            ["Alfar"] = new[]
            {
                new Eye(),
                new Eye { Separation = 0.009f },
                new Eye { RotX = -17.524f,                      Separation = 0.006f  },
                new Eye { RotX = -17.524f,                      Separation = 0.015f  },
            },

            ["Aswid"] = new[]
            {
                new Eye { RotY=4.544f,  RotZ=4.544f,  RotX=6.490f,  Size=1.273f,         Separation=-0.005f, Height=-0.005f                               },
                new Eye { RotZ=6.490f,                Size=1.444f,  Separation=0.004f, Forward=-0.002f, Height=-0.005f  },
                new Eye { RotY=-5.841f, RotZ=-1.298f,RotX=-14.279f, Size=1.314f,                          Forward=-0.006f, Height=-0.010f  },
                new Eye { RotY=3.245f,  RotZ=4.544f,  RotX=1.947f,  Size=1.324f,         Separation=0.011f, Forward=-0.006f, Height=-0.012f  },
            },

            ["Dvergar"] = new[]
            {
                new Eye { Size=1.050f, Forward=-0.003f                                    },
                new Eye { Separation=0.005f, Forward=-0.004f                              },
                new Eye { Size=1.616f, Separation=0.005f, Forward=-0.011f                 },
                new Eye { Size=1.616f, Separation=0.013f, Forward=-0.015f                 },
            },
        };

        public static Eye For(string race, Player player, float side)
        {
            if (!tunings.TryGetValue(race, out Eye[] fits)) return Untouched;
            // Index example: a female with side -0.03 gives 2 + 0 = 2, and a male with side 0
            // gives 0 + 1 = 1, because side 0 counts as the non-negative side. The returned Eye is
            // the stored instance, so changing its fields would change every later lookup.
            return fits[(PlayerFace.IsFemale(player) ? 2 : 0) + (side < 0f ? 0 : 1)];
        }
    }
}
