/*
 * Holds shared names, keys, durations, port numbers and log-text fragments as static fields that
 * other classes read directly; for example, Config takes word_data and file_config_txt from here.
 * Fields that build on others copy those values once, in textual order, when the class is first
 * used. Assigning a base field later therefore does not change values already derived from it.
 */
namespace Utils
{
    public static class Texts
    {
        // App in General

        public static string name_app_full = "App_AIS Server version 4.01";
        public static string name_app_short = "App_AIS";

        public static string file_ais_database_db = "ais_database.db";
        public static string table_ais_table = "AIS_Table";
        public static string index_ais_mmsi_index = "AIS_MMSI_Index";
        /// <summary>
        /// These follow the SQLite naming for the shared-memory and write-ahead-log files kept
        /// beside a database in WAL mode, giving ais_database.db-shm and ais_database.db-wal.
        /// </summary>
        public static string file_ais_database_db_shm = file_ais_database_db + "-shm";
        public static string file_ais_database_db_wal = file_ais_database_db + "-wal";

        public static string exit_App_AIS_txt = "exit_App_AIS.txt";
        /// <summary>
        /// These are search patterns like Config.name_kill_markers_group, but tied to the App_AIS
        /// name instead.
        /// </summary>
        public static string restart_group_filenames = "restart_App_AIS.*";
        public static string kill_group_filenames = "kill_App_AIS.*";

        public static string word_is_already_running = "is already running";
        public static string word_heartbeat_appears_stale = "heartbeat appears stale";
        public static string word_hello_from_ui = "hello from ui";
        public static string word_ais_service_stopping = "ais service stopping";
        /// <summary>
        /// Config appends this as the last folder of RootDir, so changing it relocates every data,
        /// log, heartbeat and flag file.
        /// </summary>
        public static string word_data = "data";
        public static string word_kill = "kill";
        public static string word_restart = "restart";
        public static string word_stale = "stale";
        public static string word_freeze = "freeze";
        public static string word_quit = "quit";
        public static string word_app = "app";
        public static string word_heartbeat = "heartbeat";
        public static string word_ais = "ais";
        public static string word_opened = "opened";
        public static string word_closed = "closed";
        public static string word_alive = "alive";
        public static string word_alert = "alert";
        public static string word_idle = "idle";

        public static string word_ais_caps = "AIS";
        public static string word_opened_caps = "OPENED";
        public static string word_closed_caps = "CLOSED";
        public static string word_alive_caps = "ALIVE";
        public static string word_alert_caps = "ALERT";
        public static string word_idle_caps = "IDLE";

        public static string word_ais_port = "ais_port";
        public static string word_ais_baudrate = "ais_baudrate";
        public static string word_ais_target_stay_period = "ais_target_stay_period";
        public static string word_ais_target_min_speed = "ais_target_min_speed";

        public static string file_config_txt = "config.txt";
        public static string file_sim_ais_txt = "sim_ais.txt";
        public static string file_record_sim_ais_txt = "record_sim_ais.txt";

        /// <summary>
        /// These are plain integers whose unit is carried only by the suffix (ms, s or m). Nothing
        /// here converts them, so the reader must pick the matching TimeSpan factory.
        /// </summary>
        public static int sleep_0ms = 0;
        public static int sleep_1000ms = 1000;
        public static int sleep_2000ms = 2000;

        public static int sleep_0s = 0;
        public static int sleep_1s = 1;
        public static int sleep_2s = 2;
        public static int sleep_3s = 3;
        public static double sleep_3_0s = 3.0d;
        public static int sleep_5s = 5;
        public static int sleep_10s = 10;
        public static int sleep_12s = 12;
        public static int sleep_45s = 45;
        public static int sleep_120s = 120;
        public static int sleep_300s = 300;
        public static int sleep_600s = 600;

        public static double sleep_12_0s = 12.0d;
        public static int sleep_20s = 20;
        public static int sleep_30s = 30;
        public static int sleep_60s = 60;

        public static int sleep_0m = 0;
        public static int sleep_1m = 1;
        public static int sleep_5m = 5;
        public static int sleep_10m = 10;

        public static int sleep_20m = 20;
        public static int sleep_30m = 30;
        public static int sleep_60m = 60;
        public static int sleep_120m = 120;

        public static int sleep_180m = 180;

        public static int num_5 = 5;
        public static int num_8 = 8;
        public static int num_30 = 30;
        public static int num_50 = 50;

        public static int str_1024 = 1024;
        public static int str_2048 = 2048;

        // App_GNSS

        public static string word_ais_usb_port = "ais_usb_port";
        public static string word_ais_usb_baudrate = "ais_usb_baudrate";

        /// <summary>
        /// A Windows serial port name and the baud rate paired with it.
        /// </summary>
        public static string ais_usb_port_12 = "COM12";
        public static int ais_usb_baudrate_38400 = 38400;

        // App_AIS

        public static string word_ais_command_port = "ais_command_port";
        public static string word_ais_alt_command_port = "ais_alt_command_port";
        public static string word_ais_squawk_port = "ais_squawk_port";

        /// <summary>
        /// Three consecutive port numbers, 65103 to 65105, near the 65113 that Config uses for
        /// CommandPort.
        /// </summary>
        public static int ais_command_port = 65103;
        public static int ais_alt_command_port = 65104;
        public static int ais_squawk_port = 65105;

        /// <summary>
        /// Copied from the fields above at first use: 60 and 300 seconds of idle time, a 10-second
        /// read timeout, up to 30 clients with 8 to start, and burst values 50 and 5. Moving these
        /// above their sources would leave them 0, since a static field read before its initializer
        /// runs holds its default.
        /// </summary>
        public static int ais_client_session_idle_time = sleep_60s;
        public static int ais_client_server_session_idle_time = sleep_300s;

        public static int ais_client_read_timeout = sleep_10s;
        public static int ais_max_clients = num_30;
        public static int ais_init_clients = num_8;

        public static int ais_client_max_burst_rate = num_50;
        public static int ais_client_base_burst_time = num_5;

        /// <summary>
        /// Evaluates to "App_AIS Command v1.02".
        /// </summary>
        public static string App_AIS_command_port_version = name_app_short + " Command v1.02";

        /// <summary>
        /// Literal fragments that the comments group into per-message, TCP and parser text. Spaces
        /// inside entries such as " found " are part of what must appear. The array reference is
        /// readonly, but its elements can still be replaced.
        /// </summary>
        public static readonly string[] ActivityMarkers = new[] {
            "[AIS0183] MMSI=",     // per-message line
            "type=1","type=2","type=3","type=5","type=18","type=19","type=24",
            "OPENED conn","read line:",                // TCP open/read
            "VDM assembler"," found "," type="," upsert "," [msg#","[ais: "," Client "
        };

        /// <summary>
        /// Fragments that mark faults rather than activity; "stale" repeats the word_stale value as
        /// its own literal.
        /// </summary>
        public static readonly string[] AlertMarkers = new[] {
            "NO-DATA incident",
            "stale",
            "respawn",
            "open denied",
            "open failed",
            "open IO error",
            "read IO error",
            "CLOSED conn"
        };
    }
}
