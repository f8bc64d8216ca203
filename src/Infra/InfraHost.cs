/*
 * Static access to a single logger and to the config lookups, with every message prefixed by the
 * app name. Until AttachLogger is called, Info and Warn do nothing. Config reads go to
 * ConfigManager whether or not a logger is attached.
 */
using System;

namespace App_EngineSteer.Infra
{
    internal static class InfraHost
    {
        private const string AppName = "App_EngineSteer";

        private static ILogger? _log;
        public static void AttachLogger(ILogger logger)
        {
            _log = logger ?? throw new ArgumentNullException(nameof(logger));
            // Reads the property and discards the value, so whatever work its getter does happens
            // at attach time.
            _ = ConfigManager.DataDirectory;
            _log.Info($"[{AppName}] InfraHost attached to logger at {DateTime.Now:O}");
        }

        public static void Info(string message) => _log?.Info($"[{AppName}] {message}");
        public static void Warn(string message) => _log?.Warn($"[{AppName}] {message}");

        public static string GetString(string key, string fallback = "") => ConfigManager.Get(key, fallback);
        public static int GetInt(string key, int fallback = 0) => ConfigManager.GetInt(key, fallback);

        /// <summary>
        /// Returns null unless the attached logger is the concrete Logger, whose file path is kept
        /// in a static field.
        /// </summary>
        public static string? GetCurrentLogFilePath()
            => _log is Logger ? Logger.CurrentLogFilePath : null;
    }
}
