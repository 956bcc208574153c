using BepInEx.Logging;

namespace SvenMod
{
    /// <summary>
    /// The plug-in's log, written through the loader's log source once Init has run.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource logger;

        internal static void Init(ManualLogSource source) => logger = source;
        internal static void Info(object data) => logger.LogInfo(data);
        internal static void Warning(object data) => logger.LogWarning(data);
        internal static void Error(object data) => logger.LogError(data);
    }
}
