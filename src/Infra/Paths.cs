/*
 * Builds the single data folder from the drive root of the application's base folder plus
 * configured name parts, and creates it when the class is first used. Every folder path points to
 * that same folder, and the file names come from config.
 */
using System;
using System.IO;

namespace App_EngineSteer.Infra
{
    internal static class Paths
    {
        /// <summary>
        /// Null config parts become empty strings, which Path.Combine skips. If the drive root
        /// can't be found, C:\ is used.
        /// </summary>
        public static readonly string RootDir = Path.Combine(
            Path.GetPathRoot(AppContext.BaseDirectory) ?? "C:\\", Config.dir_main_group ?? "", Config.name_app_enginesteer_short ?? "", Utils.Texts.word_data ?? "");
        public static readonly string DataDir = RootDir;
        public static readonly string LogDir = RootDir;
        public static readonly string HeartbeatDir = RootDir;
        public static readonly string RestartDir = RootDir;
        public static readonly string KillDir = RootDir;
        public static readonly string IoDir = RootDir;
        public static readonly string HeartbeatFile = Config.heartbeat_file ?? "";
        public static readonly string HeartbeatFreeze = Config.heartbeat_freeze ?? "";
        public static readonly string HeartbeatRestartStale = Config.heartbeat_restart_stale ?? "";
        public static readonly string RestartFlag = Config.restart_flag ?? "";
        public static readonly string KillFlag = Config.kill_flag ?? "";
        public static readonly string SampleCsv = Config.sample_csv ?? "";
        /// <summary>
        /// Computed on each access. Unlike the fields, it uses a fixed file name rather than a
        /// config value.
        /// </summary>
        public static string QuitFlag => Path.Combine(RootDir, "exit_App_EngineSteer.txt");
        /// <summary>
        /// Runs before any member is first used, so every path here refers to a folder that exists
        /// at that point.
        /// </summary>
        static Paths()
        {
            Directory.CreateDirectory(RootDir);
        }
    }
}
