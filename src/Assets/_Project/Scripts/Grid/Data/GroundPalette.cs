/*
 * Maps each ground type to a fixed display colour, falling back to the None colour for any type
 * missing from the table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Phalanx.Grid
{
    public static class GroundPalette
    {
        /// <summary>
        /// Keep the GroundType.None entry here: ColorFor's fallback indexes it directly, and
        /// without it that fallback throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<GroundType, Color> Colors = new Dictionary<GroundType, Color>
        {
            { GroundType.None,       new Color(0.40f, 0.40f, 0.40f) },
            { GroundType.Grass,      new Color(0.42f, 0.55f, 0.30f) },
            { GroundType.Dirt,       new Color(0.55f, 0.42f, 0.27f) },
            { GroundType.Sand,       new Color(0.83f, 0.74f, 0.52f) },
            { GroundType.Water,      new Color(0.20f, 0.42f, 0.58f) },
            { GroundType.Stone,      new Color(0.50f, 0.50f, 0.52f) },
            { GroundType.Bog,        new Color(0.34f, 0.36f, 0.26f) },
            { GroundType.Residue,    new Color(0.72f, 0.66f, 0.42f) },
            { GroundType.Blight,     new Color(0.26f, 0.24f, 0.26f) },
            { GroundType.Wood,       new Color(0.52f, 0.38f, 0.24f) },
            { GroundType.Cobble,     new Color(0.46f, 0.46f, 0.48f) },
            { GroundType.Flagstone,  new Color(0.62f, 0.60f, 0.54f) },
            { GroundType.Mountain,   new Color(0.44f, 0.44f, 0.47f) },
            { GroundType.Snow,       new Color(0.82f, 0.86f, 0.92f) },
        };

        /// <summary>
        /// TryGetValue keeps an unlisted enum value, such as a newly added GroundType, from
        /// throwing; it is drawn in the None colour instead.
        /// </summary>
        public static Color ColorFor(GroundType g) =>
            Colors.TryGetValue(g, out var c) ? c : Colors[GroundType.None];
    }
}
