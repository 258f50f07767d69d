// Stand-in for Unity: the screen (1920×1080), system information and quality settings.
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>The screen the game draws to. Nothing is shown; the size is what the game computes with.</summary>
    public static class Screen
    {
        /// <summary>Width in pixels.</summary>
        public static int width => 1920;

        /// <summary>Height in pixels.</summary>
        public static int height => 1080;

        /// <summary>Whether the game runs full screen (true at start, as a Unity player starts by default).</summary>
        public static bool fullScreen { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;

        /// <summary>No graphics device: Unity's name for running without one.</summary>
        public static string graphicsDeviceName => "Null Device";
    }

    /// <summary>The graphics quality settings: the values are kept, nothing is drawn.</summary>
    public static class QualitySettings
    {
        private static int _level;

        /// <summary>Vertical syncs per frame (0 = off).</summary>
        public static int vSyncCount { get; set; }

        /// <summary>Sets the quality level by index.</summary>
        public static void SetQualityLevel(int index) => _level = index;
    }
}
