using BepInEx.Logging;

namespace ServerSideTweaks
{
    // The plugin's log, for the parts of it that aren't the plugin class.
    public static class Log
    {
        // Set by the plugin when it wakes.
        public static ManualLogSource source;

        public static void LogInfo(string message)
        {
            source.LogInfo(message);
        }

        public static void LogWarning(string message)
        {
            source.LogWarning(message);
        }
    }
}
