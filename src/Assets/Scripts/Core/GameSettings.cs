using UnityEngine;

namespace Phalanx.Core
{
    /// <summary>
    /// The player's options: volumes (0..1), difficulty, autosave and graphics.
    /// <see cref="Difficulty"/> is the enemy HP multiplier combat reads; the title's
    /// difficulty buttons set <see cref="Tier"/>, which is that same multiplier by name.
    /// </summary>
    public static class GameSettings
    {
        public enum DifficultyTier { Easy, Normal, Hard }
        public enum GraphicsQuality { Low, Medium, High }

        public static float MasterVolume { get; set; } = 1f;
        public static float MusicVolume { get; set; } = 0.8f;
        public static float SfxVolume { get; set; } = 0.8f;

        /// <summary>Enemy HP multiplier (0.5x–2x; 1 = Normal).</summary>
        public static float Difficulty { get; set; } = 1f;

        /// <summary>Difficulty by name: Easy 0.75x, Normal 1x, Hard 1.5x.</summary>
        public static DifficultyTier Tier
        {
            get => Difficulty < 0.9f ? DifficultyTier.Easy : Difficulty > 1.1f ? DifficultyTier.Hard : DifficultyTier.Normal;
            set => Difficulty = value == DifficultyTier.Easy ? 0.75f : value == DifficultyTier.Hard ? 1.5f : 1f;
        }

        /// <summary>Save into the active slot after every won battle.</summary>
        public static bool Autosave { get; set; } = true;

        private static GraphicsQuality _quality = GraphicsQuality.High;
        private static bool _fullscreen = true, _vSync = true;

        /// <summary>Each graphics setting is applied to Unity as it is set.</summary>
        public static GraphicsQuality Quality { get => _quality; set { _quality = value; QualitySettings.SetQualityLevel((int)value); } }
        public static bool Fullscreen { get => _fullscreen; set { _fullscreen = value; Screen.fullScreen = value; } }
        public static bool VSync { get => _vSync; set { _vSync = value; QualitySettings.vSyncCount = value ? 1 : 0; } }
    }
}
