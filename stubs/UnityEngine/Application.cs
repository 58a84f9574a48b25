// Stands in for Unity's Application, Screen, QualitySettings and Debug. Screen.SetResolution sets the size
// that the game's OnGUI scales to and is told to the host; Application.Quit ends the PlayerLoop after its frame.
using System;

namespace UnityEngine
{
    public enum FullScreenMode { FullScreenWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width; Screen.height = height;
            PlayerLoop.Resolutions.Add(width + " x " + height + " " + fullscreenMode);
        }
    }

    public static class Application
    {
        internal static bool quitRequested;
        public static int targetFrameRate = -1;
        public static void Quit() { quitRequested = true; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount;
    }

    public static class Debug
    {
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }
}
