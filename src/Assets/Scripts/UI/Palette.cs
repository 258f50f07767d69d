/*
 * Holds the game's shared colours as static readonly Unity Colors, each built from 0..1 RGB
 * channels and opaque, since the three-argument constructor sets alpha to 1.
 */
using UnityEngine;

namespace Phalanx.Core
{
    /// <summary>The game's named colours, shared by every screen.</summary>
    public static class Palette
    {
        /// <summary>
        /// These are readonly fields rather than constants because C# allows no const struct
        /// values.
        /// </summary>
        public static readonly Color Charcoal  = new Color(0.11f, 0.12f, 0.14f);
        public static readonly Color DarkBrown = new Color(0.24f, 0.17f, 0.11f);
        public static readonly Color Brown     = new Color(0.45f, 0.32f, 0.20f);
        /// <summary>
        /// UITheme.Apply sets this as the base text colour of each document root it themes.
        /// </summary>
        public static readonly Color Tan       = new Color(0.87f, 0.80f, 0.66f);
        public static readonly Color Gold      = new Color(0.85f, 0.68f, 0.32f);
        public static readonly Color Amber     = new Color(0.93f, 0.62f, 0.22f);
        public static readonly Color CoolGray  = new Color(0.58f, 0.62f, 0.68f);
        public static readonly Color BrickRed  = new Color(0.70f, 0.27f, 0.22f);
        public static readonly Color Teal      = new Color(0.25f, 0.60f, 0.58f);
        public static readonly Color Olive     = new Color(0.52f, 0.58f, 0.27f);
        public static readonly Color Blue      = new Color(0.33f, 0.50f, 0.78f);
        public static readonly Color Plum      = new Color(0.52f, 0.30f, 0.52f);
    }
}
