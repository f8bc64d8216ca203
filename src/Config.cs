/*
 * Builds every data-folder path for the app from the drive the executable runs on, and holds the
 * file-name pieces and timing values the rest of the program reads. Field initializers run first,
 * in textual order. The static constructor then joins those name pieces into full paths once and
 * creates the data folder. The name and timing fields stay writable, but changing one later does
 * not reach paths already built here.
 */
using System;
using System.IO;

namespace App_EngineSteer
{
    public static class Config
    {
        /// <summary>
        /// Runs after all static field initializers, which is why it can read the name fields
        /// declared further down. For an executable anywhere on Z: it yields RootDir
        /// Z:\Apps\App_EngineSteer_Group\App_EngineSteer\data.
        /// </summary>
        static Config()
        {
            // Only the root of the executable's folder is kept, so the data tree sits on the same
            // drive as the program. C:\ is used if no root is returned.
            Drive = Path.GetPathRoot(AppContext.BaseDirectory) ?? @"C:\";
            var exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // dir_main_group has no leading backslash, so Path.Combine keeps the drive, for example
            // Z:\Apps\App_EngineSteer_Group\App_EngineSteer.
            MainDir = Path.Combine(Drive, dir_main_group ?? "", name_app_enginesteer_short ?? "");
            RootDir = Path.Combine(Drive, dir_main_group ?? "", name_app_enginesteer_short ?? "", Utils.Texts.word_data ?? "");
            // Every purpose-specific folder aliases RootDir, so logs, heartbeats, flags and IO
            // files share one directory, and a single file search there sees them all.
            DataDir = RootDir;
            LogDir = RootDir;            // <- same directory
            HeartbeatDir = RootDir;      // <- same directory
            RestartDir = RootDir;        // <- same directory
            KillDir = RootDir;           // <- same directory
            IoDir = RootDir;             // <- same directory

            // With the default names these become App_EngineSteer_heartbeat.txt,
            // freeze_App_EngineSteer_hb.txt and restart_stale_heartbeat.txt under RootDir.
            heartbeat_file = Path.Combine(HeartbeatDir, name_app_enginesteer_short + "_" + name_heartbeat_postfix_txt);
            heartbeat_freeze = Path.Combine(HeartbeatDir,
                name_freeze_prefix + name_app_enginesteer_short + "_" + name_heartbeat_short_postfix_txt);
            heartbeat_restart_stale = Path.Combine(HeartbeatDir,
                name_restart_prefix + name_stale_heartbeat_postfix_txt);

            // single flags
            restart_flag = Path.Combine(RestartDir, name_restart_prefix + name_app_enginesteer_short + name_txt_postfix);
            // Gives kill_App_EngineSteer.txt, which the kill_App_EngineSteer.* pattern also
            // matches.
            kill_flag = Path.Combine(KillDir, name_kill_prefix + name_app_enginesteer_short + name_txt_postfix);

            sample_csv = Path.Combine(IoDir, file_sample_csv ?? "");


            // CreateDirectory also makes any missing parent folders and does nothing when the
            // folder already exists. An exception here fails the type's initialization, so every
            // later use of Config throws.
            Directory.CreateDirectory(RootDir);
        }

        public static readonly string Drive;      // e.g. Z:\

        public static readonly string dir_main_group = @"Apps\App_EngineSteer_Group";

        public static string file_config_txt = Utils.Texts.file_config_txt;
        public static string name_app_enginesteer_short = "App_EngineSteer";
        public static string name_log_app_enginesteer = name_app_enginesteer_short ?? "";
        public static string name_singleton_logical = name_app_enginesteer_short + "_Singleton";

        public static string name_restart_markers_shortened_group = "restart_*";
        /// <summary>
        /// This is a file-search pattern, not a file name. App enumerates RootDir and its
        /// subfolders with it to find and delete kill markers, so a kill file with any extension
        /// after the dot counts.
        /// </summary>
        public static string name_kill_markers_group = "kill_" + name_app_enginesteer_short + ".*";

        public static readonly string[] kill_patterns = new[]
        {
            Config.name_kill_markers_group
        };

        public static string name_app_gnss_short = "App_GNSS";
        public static string name_log_app_gnss = name_app_gnss_short ?? "";

        /// <summary>
        /// This is the same text App prints in its start-up banner, which writes it as a literal
        /// rather than reading this constant.
        /// </summary>
        public const string name_app_enginesteer_full = "App_EngineSteer Server version 1.02";
        public const string name_app_gnss_full = "App_GNSS Server version 4.01";

        public const int CommandPort = 65113;

        public static string name_log_app_enginesteer_prefix = "Log_" + name_app_enginesteer_short + "_";
        public static string name_full_log_prefix = name_app_enginesteer_short + "_log";

        public static string name_log_prefix = "Log_";
        public static string name_log_app_gnss_prefix = "Log_" + name_app_gnss_short + "_";
        public static string name_log_postfix = ".txt";

        public static string name_kill_prefix = "kill_";
        public static string name_freeze_prefix = "freeze_";

        public static string name_heartbeat_postfix_txt = "heartbeat.txt";
        public static string name_heartbeat_short_postfix_txt = "hb.txt";
        public static string name_restart_prefix = "restart_";
        public static string name_stale_heartbeat_postfix_txt = "stale_heartbeat.txt";

        public static string name_txt_postfix = ".txt";

        public static string file_restart_prefix = name_restart_prefix;
        public static string file_restart_group_prefix = file_restart_prefix + "*";
        public static string file_restart_now_txt = file_restart_prefix + "now.txt";
        public static string file_exit_txt = "exit_" + name_app_enginesteer_short + name_txt_postfix;
        public static string file_sample_csv = "sample.csv";
        public static string file_kill_app_txt = name_kill_prefix + name_app_enginesteer_short + name_txt_postfix;

        /// <summary>
        /// These are periods in seconds: App turns them into TimeSpan values with FromSeconds. So
        /// sleep_self_restart 43200 is 12 hours, and sleep_delay_kill_files_delete 20 is the wait
        /// before a manual start wipes leftover kill markers.
        /// </summary>
        public static int sleep_heartbeat = 5;
        public static int sleep_heartbeat_check = 3;
        public static int sleep_heartbeat_stale = 12;

        public static int sleep_self_restart = 43200;
        public static int sleep_watcher_restart = 5;
        public static int sleep_watcher_kill = 5;
        public static int sleep_delay_kill_files_delete = 20;

        public static int sleep_messagebox_dialog = 3000;
        public static int sleep_ui_refresh_tick = 500;

        public static int sleep_uptime = 10;

        public static int limit_log_items_displayed = 500;

        public enum Endian
        {
            Little,
            Big,
        }

        /// <summary>
        /// CanEndian and is_little_endian are separate settings; ReadU16 follows only
        /// is_little_endian.
        /// </summary>
        public static Endian CanEndian { get; private set; } = Endian.Little;

        // Optional helpers if you want to use them elsewhere:
        public static bool is_little_endian = true;
        /// <summary>
        /// Joins two bytes into a 16-bit value: for 0x34 then 0x12 it gives 0x1234 when
        /// little-endian and 0x3412 otherwise.
        /// </summary>
        private static ushort ReadU16(byte b0, byte b1) =>
            is_little_endian ? (ushort)(b0 | (b1 << 8))
                             : (ushort)(b1 | (b0 << 8));

        public static readonly string MainDir;
        public static readonly string RootDir;   // ...\App_EngineSteer\data
        public static readonly string DataDir;
        public static readonly string LogDir;
        public static readonly string HeartbeatDir;
        public static readonly string RestartDir;
        public static readonly string KillDir;
        public static readonly string IoDir;

        public static readonly string heartbeat_file;
        public static readonly string heartbeat_freeze;

        public static readonly string heartbeat_restart_stale;

        // Single restart and kill flags
        public static readonly string restart_flag;
        public static readonly string kill_flag;

        // A couple helpful data files
        public static readonly string sample_csv;
    }
}
