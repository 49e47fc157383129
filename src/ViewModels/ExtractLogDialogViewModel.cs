/*
 * Builds a support zip in the background, then closes the dialog whether the zip was made or not.
 * The zip holds every file in the log folder and the few newest RawData_*.bin recordings, each
 * placed under its own root folder inside the archive. The view must set Close before the
 * background work ends, or the window stays open. Any error is logged rather than thrown, so the
 * caller never learns whether the zip exists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;

namespace PathRecorder.ViewModels
{
    /// <summary>
    /// Gathers the logs and the newest binary recordings into one zip file for support.
    /// </summary>
    class ExtractLogDialogViewModel : ViewModelBase
    {
        private const string TAG = "ExtractLogDialogViewModel";
        private readonly LoggerAPI logger = new LoggerAPI(TAG);

        public Action Close;

        /// <summary>
        /// Zips off the UI thread, then closes the dialog on the UI thread.
        /// </summary>
        public void StartExtracting()
        {
            // Flushed before the copy starts, so lines still buffered in the logger reach disk and
            // end up in the zip.
            logger.Flush();
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(BRARIBEXConstant.LOG_EXTRACT_PATH);
                    // The name carries a timestamp to the second. ZipArchiveMode.Create makes a
                    // new file and throws if one with that name already exists; the catch below
                    // logs that.
                    string zipPath = Path.Combine(BRARIBEXConstant.LOG_EXTRACT_PATH,
                        $"{BRARIBEXConstant.LOG_ZIP_NAME}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");
                    // Sorted newest first by last write time, so Take keeps the
                    // LOG_BIN_EXTRACT_COUNT most recent recordings. With no data folder, the zip
                    // holds only logs.
                    var binFiles = Directory.Exists(BRARIBEXConstant.DATA_PATH)
                        ? new DirectoryInfo(BRARIBEXConstant.DATA_PATH).GetFiles("RawData_*.bin")
                            .OrderByDescending(f => f.LastWriteTime).Take(BRARIBEXConstant.LOG_BIN_EXTRACT_COUNT)
                        : Enumerable.Empty<FileInfo>();
                    using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    {
                        // Directory.GetFiles throws if the log folder is missing; the catch logs
                        // it and the dialog still closes.
                        foreach (string log in Directory.GetFiles(BRARIBEXConstant.LOG_PATH))
                        {
                            AddFile(zip, log, Path.Combine(BRARIBEXConstant.LOG_ROOT, Path.GetFileName(log)));
                        }
                        foreach (FileInfo bin in binFiles)
                        {
                            AddFile(zip, bin.FullName, Path.Combine(BRARIBEXConstant.DATA_ROOT, bin.Name));
                        }
                    }
                    logger.WriteLine(LoggerLevel.LOG, "Logs extracted to " + zipPath);
                }
                catch (Exception ex)
                {
                    logger.WriteLine(LoggerLevel.ERROR, $"Extract logs failed: {ex}");
                }
                // Runs after both success and failure, so the dialog always closes. It is skipped
                // when there is no current Application.
                Application.Current?.Dispatcher.Invoke(() => Close?.Invoke());
            });
        }

        /// <summary>
        /// The logger may still be appending, so files are read with sharing allowed.
        /// </summary>
        private static void AddFile(ZipArchive zip, string path, string entryName)
        {
            // Each file is streamed straight into its entry, so large recordings are never held in
            // memory whole.
            using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Stream entry = zip.CreateEntry(entryName).Open())
            {
                source.CopyTo(entry);
            }
        }
    }
}
