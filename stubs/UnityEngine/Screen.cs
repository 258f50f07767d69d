// Stand-in for Unity: the screen (1920×1080 unless the host sets another size), system information and quality settings.
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>The screen the game draws to. Nothing is shown; the size is what the game computes with.</summary>
    public static class Screen
    {
        private static int _width = 1920, _height = 1080;

        /// <summary>Width in pixels (1920 unless set by <see cref="SetResolution"/>).</summary>
        public static int width => _width;

        /// <summary>Height in pixels (1080 unless set by <see cref="SetResolution"/>).</summary>
        public static int height => _height;

        /// <summary>Whether the game runs full screen (windowed unless set).</summary>
        public static bool fullScreen { get; set; }

        /// <summary>Sets the screen size and mode (the host's way to choose the screen the game sees).</summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            _width = width > 0 ? width : 1;
            _height = height > 0 ? height : 1;
            fullScreen = fullscreen;
        }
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
