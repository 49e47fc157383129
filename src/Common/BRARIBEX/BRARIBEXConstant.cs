/*
 * Shared settings kept as public static fields: folder and file paths, logging and retry limits,
 * device counts, update locations and the connection command codes. Paths are built once, from the
 * user's local app-data folder, the machine-wide common app-data folder or the exe folder. The
 * fields are not readonly, so any code can reassign them at run time, and values already derived
 * from them are not recomputed.
 */
using System;
using System.IO;

namespace PathRecorder.Common.BRARIBEX
{
    class BRARIBEXConstant
    {
        //path
        public static string MANUFACTURER_NAME = "OBRIREX Mars";
        public static string APP_NAME = "Path Recorder";
        /// <summary>
        /// A per-user location under LocalApplicationData; the record data path below is built on
        /// it.
        /// </summary>
        public static string APP_INTERNAL_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), MANUFACTURER_NAME, APP_NAME);
        /// <summary>
        /// A machine-wide location under CommonApplicationData; the log, export, output and update
        /// paths below are combined from it. Static fields initialize in textual order, so a
        /// derived path must stay below the field it uses, or it would read null and Path.Combine
        /// would throw.
        /// </summary>
        public static string APP_OUTPUT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), MANUFACTURER_NAME, APP_NAME);
        public BRARIBEXConstant()
        {
        }
        /// <summary>
        /// The values are set explicitly and come in start/close pairs, so reordering the members
        /// does not change their numbers.
        /// </summary>
        public enum ConnectCmd
        {
            START_VER3 = 4,
            CLOSE_VER3 = 5,
            START_VER4_BINARY_RECEIVER = 6,
            CLOSE_VER4_BINARY_RECEIVER = 7,
        }

        //Data
        public static int DATA_EXAM_COUNT = 30;
        public static int DATA_WAITING_COUNT = 3;
        public static int DIALOG_DEBOUNCE = 5;

        public static int TRACKER_MAX = 6;
        public static int BASESTATION_MAX = 4;
        public static float TIME_DIFF_TOLERATE = 0.2f;


        //Logger
        public static String LOG_NAME = "PathRecorder";
        public static LoggerLevel LOG_DEBUG_LEVEL = LoggerLevel.LOG;
        public static int LOG_MAX_COUNT = 50;
        public static int LOG_WAIT_TIMEOUT = 60000;
        public static int LOG_FLUSH_WAIT_TIMEOUT = 10000;
        public static int LOG_FLUSH_LOG_LIMIT = 4000;
        public static int LOG_QUEUE_BUFFER_LIMIT = 2048;
        public static int LOG_RETRY_DELAY = 500;
        public static String LOG_ROOT = "Logs";
        public static String LOG_ZIP_NAME = "ExportPathRecorderLog";
        /// <summary>
        /// Depends on APP_OUTPUT_PATH already being set, which holds only because it is declared
        /// above.
        /// </summary>
        public static String LOG_PATH = Path.Combine(APP_OUTPUT_PATH, LOG_ROOT);
        public static String LOG_EXTRACT_PATH = Path.Combine(APP_OUTPUT_PATH, "ExportLogs");
        public static int LOG_BIN_EXTRACT_COUNT = 10;

        //Retry
        public static int RETRY_MAX = 5;
        public static int RECEIVED_DELAY = 10;
        public static int RETRY_DELAY = 1000;

        public static string DATA_ROOT = "DataRecordFile";
        /// <summary>
        /// Lives under the per-user path, while the FBX output below goes under the machine-wide
        /// path.
        /// </summary>
        public static string DATA_PATH = Path.Combine(APP_INTERNAL_PATH, DATA_ROOT);
        public static string FBX_ROOT = "Output";
        public static string FBX_PATH = Path.Combine(APP_OUTPUT_PATH, FBX_ROOT);
        public static string FBX_EXE = "FBXConverter.exe";

        //Update Path
        public static string UPDATE_ROOT = "Update";
        public static string UPDATE_VERSION_URL = @"https://dl.pathrecorder-updates.example/mars/pathrecorder/version.json";
        /// <summary>
        /// The downloaded version file and the installer are both stored under the machine-wide
        /// Update folder.
        /// </summary>
        public static string UPDATE_VERSION_FILEPATH = Path.Combine(APP_OUTPUT_PATH, UPDATE_ROOT, @"version.json");
        public static string UPDATE_MSI_URL = @"http://www.pathrecorder-updates.example/mars/pathrecorder";
        public static string UPDATE_MSI_PATH = Path.Combine(APP_OUTPUT_PATH, UPDATE_ROOT, "PathRecorderInstaller");
        /// <summary>
        /// Resolved from the exe folder, like the firewall path below.
        /// </summary>
        public static string UPDATE_INSTALL_BATCH_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Script", "install.bat");

        //Firewall
        public static string FIREWALL_PROG_EXE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"PathRecorder.exe");
    }
}
