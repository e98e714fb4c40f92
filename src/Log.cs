/*
 * Forwards messages to the BepInEx log source passed to Init; calls made before Init are dropped
 * silently by the null-conditional calls.
 */
using BepInEx.Logging;

namespace HexcasterMod
{
    //the plugin's log, written through the logger BepInEx hands the plugin
    internal static class Log
    {
        private static ManualLogSource _logSource;

        internal static void Init(ManualLogSource logSource)
        {
            _logSource = logSource;
        }

        internal static void Debug(object data) => _logSource?.LogDebug(data);
        internal static void Info(object data) => _logSource?.LogInfo(data);
        internal static void Warning(object data) => _logSource?.LogWarning(data);
        internal static void Error(object data) => _logSource?.LogError(data);
    }
}
