/*
 * Static facade over one shared DataRecorder and the FbxConverter library. A connect call
 * validates the ip and port, creates the recorder under a lock and probes it by starting a stream
 * and waiting for data. Later stream, record, export and disconnect calls forward to that
 * recorder, and do nothing or return an empty result while it is absent. FBX export converts the
 * recorder's raw file beside it and copies the result into a chosen folder. FBX import either runs
 * an external importer process that writes a text file into app storage, or streams frames through
 * registered native callbacks. The static fields recorder, cancellationTokenSource, totalTime and
 * DoStreamInterrupt carry state between these calls.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using PathRecorder.Services.DataRecord;
using PathRecorder.Services.FbxLib;

namespace PathRecorder.Services
{
    public static class ServiceManager
    {
        private static readonly string TAG = "ServiceManager";
        private static readonly LoggerAPI logger = new LoggerAPI(TAG);
        /// <summary>
        /// The single recorder shared by all calls; null until a connect succeeds, and null again
        /// after a failed connect or a disconnect.
        /// </summary>
        private static DataRecorder recorder = null;
        /// <summary>
        /// Guards only the creation of the recorder in DoConnectToMars, so two concurrent connects
        /// cannot each build one.
        /// </summary>
        private static readonly object connectLock = new object();
        /// <summary>
        /// Cancels the external importer process of DoFBXImport; it is replaced on every import and
        /// cancelled and cleared by StopFBXConverter.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource = null;

        /*
         * Connection request
         */
        public static bool DoConnectToMars(string ip, string port)
        {
            // Returns true only when the recorder, after its stream starts and it reaches init or
            // error state, yields a non-empty stream within the polling window below. The ip is
            // passed through ReplaceIP before it is logged.
            logger.WriteLine(LoggerLevel.LOG,
                $"DoConnectToMars," +
                $" ip: {BRARIBEXCommonFunc.ReplaceIP(ip)}, port: {port}, recorder is null: {recorder == null}");

            // Invalid input is rejected before the lock, so no recorder is created or changed.
            if (!BRARIBEXCommonFunc.IsValidIP(ip) || !BRARIBEXCommonFunc.IsValidPort(port))
            {
                logger.WriteLine(LoggerLevel.ERROR,
                    $"Input invalid ip/port: {BRARIBEXCommonFunc.IsValidIP(ip)}/{BRARIBEXCommonFunc.IsValidPort(port)}");

                return false;
            }

            lock (connectLock)
            {
                // An existing recorder is reused, so a second connect probes the same instance and
                // the ip and port passed then are not used.
                if (recorder == null)
                {
                    // Parsing through IPAddress normalises the text, so the recorder receives
                    // ipValue.ToString() rather than the raw input.
                    if (int.TryParse(port, out int portValue) && System.Net.IPAddress.TryParse(ip, out System.Net.IPAddress ipValue))
                    {
                        recorder = new DataRecorder(ipValue.ToString(), portValue);
                    }
                    else
                    {
                        logger.WriteLine(LoggerLevel.ERROR, "Fail to parse ip/port: " + ip + "/" + port);
                        return false;
                    }
                }
            }

            if (recorder != null)
            {
                logger.WriteLine(LoggerLevel.LOG, "Check for connection");
                recorder.StartStream();

                // Blocks the calling thread, checking every 1.5 s, until the recorder reports that
                // it is initialised or has failed; no timeout applies to this wait.
                while (!recorder.GetInitState() && !recorder.GetErrorState())
                {
                    Thread.Sleep(1500);
                }

                // Waits for the first data: i runs from 0 to 101, giving up to 102 checks 10 ms
                // apart, about one second plus read time. On success the stream is stopped again,
                // so a passing check leaves the recorder connected but not streaming.
                for (int i = 0; i <= 101; i++)
                {
                    if (!String.IsNullOrEmpty(recorder.GetStream()))
                    {
                        recorder.StopStream();
                        logger.WriteLine(LoggerLevel.LOG, "Connection check pass");
                        return true;
                    }
                    Thread.Sleep(10);
                }

                // On timeout the recorder is fully stopped and then dropped, so
                // GetMarsConnectStatus reports false afterwards.
                recorder.StopStream();
                recorder.Stop();
            }

            logger.WriteLine(LoggerLevel.ERROR, "Connection not found");
            recorder = null;
            return false;
        }

        public static bool GetMarsConnectStatus()
        {
            // Not connected while there is no recorder, before a connect or after a failed one.
            return recorder != null && recorder.GetInitState();
        }

        /*
         * Realtime Stream
         */
        public static void DoRealTimeStreamStart()
        {
            // Starting the stream needs a prior successful DoConnectToMars; otherwise only an
            // error is logged.
            logger.WriteLine(LoggerLevel.LOG, "DoRealTimeStreamStart");
            if (recorder == null)
            {
                logger.WriteLine(LoggerLevel.ERROR, "Failed to connect to Mars");
                return;
            }

            recorder.StartStream();
        }
        public static void DoRealTimeStreamStop()
        {
            logger.WriteLine(LoggerLevel.LOG, "DoRealTimeStreamStop");
            if (recorder != null)
            {
                recorder.StopStream();
            }
        }
        public static string DoGetRealTimeStream()
        {
            // A recorder in error state yields the literal "Failed" instead of data, and with no
            // recorder the result is null, so callers can tell both cases apart from a real
            // stream.
            if(recorder != null && recorder.GetErrorState()==true)
            {
                logger.WriteLine(LoggerLevel.ERROR, "Get stream from UDP error");
                return "Failed";
            }
            if (recorder != null)
            {
                return recorder.GetStream();
            }
            return null;
        }

        /*
         * Data Capture request
         */
        public static void DoDataRecordStart(Action DoRecordComplete)
        {
            // DoRecordComplete is handed to the recorder unchanged; with no recorder the call is
            // dropped and the callback is not passed on.
            logger.WriteLine(LoggerLevel.LOG, $"DoDataRecordStart: {recorder != null}");
            if (recorder != null)
            {
                recorder.StartRecording(DoRecordComplete);
            }
        }
        public static void DoDataRecordStop()
        {
            logger.WriteLine(LoggerLevel.LOG, $"DoDataRecordStop: {recorder != null}");
            if(recorder != null)
            {
                recorder.StopRecording();
            }
        }
        public static void DoDisconnectToMars()
        {
            // Stopping and nulling the recorder means the next connect builds a fresh one from its
            // own ip and port.
            logger.WriteLine(LoggerLevel.LOG, $"DoRecorderStop: {recorder != null}");

            if (recorder != null)
            {
                recorder.Stop();
                recorder = null;
            }
        }
        public static string DoFBXExport(string outputFile, string outputFileName, string curTimeCode)
        {
            // Returns the saved FBX path or an empty string. outputFile is used as the target
            // folder. Example: raw file C:\r\take.txt, curTimeCode 0930 and no outputFileName give
            // the temp file C:\r\take.fbx and the final file take_0930.fbx inside outputFile. An
            // outputFileName ending exactly in ".fbx" (a case-sensitive match) replaces both
            // names.
            logger.WriteLine(LoggerLevel.LOG, "DoFBXExport, outputFile: " + outputFile);
            try
            {
                // The raw path comes from the current recorder, so export needs a connected
                // recorder that has recorded; otherwise the empty path fails the existence check.
                string inputRawPath = DoGetRawDataPath();
                if (!File.Exists(inputRawPath))
                {
                    logger.WriteLine(LoggerLevel.LOG, "Can't find target " + inputRawPath);
                    return "";
                }
                string tempPath = Path.Combine(Path.GetDirectoryName(inputRawPath), Path.GetFileNameWithoutExtension(inputRawPath) + ".fbx");
                if(!string.IsNullOrWhiteSpace(outputFileName) && Path.GetExtension(outputFileName).Equals(".fbx"))
                {
                    tempPath = Path.Combine(Path.GetDirectoryName(inputRawPath), outputFileName);
                }
                logger.WriteLine(LoggerLevel.LOG, "Temporarily save to " + tempPath);

                // The static delegate fields are registered before each conversion. No result of
                // FBXExport is read; success is judged by the final existence check.
                FbxConverter.RegisterCallback(fbxLoggerCallback, fbxStreamCallback);
                FbxConverter.FBXExport(inputRawPath, tempPath);
                string dataSavePath = Path.Combine(outputFile,
                    Path.GetFileNameWithoutExtension(inputRawPath) + "_" + curTimeCode + ".fbx");
                if (!string.IsNullOrWhiteSpace(outputFileName) && Path.GetExtension(outputFileName).Equals(".fbx"))
                {
                    dataSavePath = Path.Combine(outputFile, outputFileName);
                }
                logger.WriteLine(LoggerLevel.LOG, "Convert " + inputRawPath + " to " + dataSavePath);
                // The final file is overwritten if it exists. The temp FBX and the raw recording
                // are deleted only after the copy succeeds, so on an exception they stay on disk.
                // A temp file that is already the final file is neither copied nor removed.
                if (!string.Equals(Path.GetFullPath(tempPath), Path.GetFullPath(dataSavePath), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(tempPath, dataSavePath, true);

                    //Remove temp fbx
                    File.Delete(tempPath);
                }
                //remove raw
                File.Delete(inputRawPath);

                return File.Exists(dataSavePath) ? dataSavePath : "";
            }
            catch (Exception ex)
            {
                // Any exception, including a failed copy or delete, is logged and turned into an
                // empty result.
                logger.WriteLine(LoggerLevel.ERROR, $"Export FBX file failed: {ex}");
                return "";
            }
        }
        public static string DoFBXImport(string inputFbxFilePath)
        {
            try
            {
                // Only an existing file whose extension is exactly lowercase ".fbx" is accepted,
                // because this comparison is ordinal, so ".FBX" is rejected.
                if (!File.Exists(inputFbxFilePath) || !Path.GetExtension(inputFbxFilePath).Equals(".fbx"))
                {
                    logger.WriteLine(LoggerLevel.ERROR, "Correct input Fbx file not found: " + inputFbxFilePath);
                    return "";
                }

                // Prepare App internal storage path.
                if (!Directory.Exists(BRARIBEXConstant.APP_INTERNAL_PATH))
                {
                    Directory.CreateDirectory(BRARIBEXConstant.APP_INTERNAL_PATH);
                }

                // Prepare output raw file path of FBX importer.
                string outRawFile = Path.Combine(BRARIBEXConstant.APP_INTERNAL_PATH,
                    "BRARIBEX_" + Path.GetFileNameWithoutExtension(inputFbxFilePath) + ".txt");

                // Copy input Fbx file to consistent temporary FBX exe input file.
                string tempInputFBXPath = Path.Combine(BRARIBEXConstant.APP_INTERNAL_PATH,
                    "BRARIBEX_" + Path.GetFileName(inputFbxFilePath));
                // The input is copied under a "BRARIBEX_" prefix into app storage so the importer
                // always reads from a known place.
                File.Copy(inputFbxFilePath, tempInputFBXPath, true);

                // Prepare params to process FBX importer.
                string importerExePath = BRARIBEXConstant.FBX_EXE;
                // Both paths are wrapped in quotes so that spaces inside them stay part of one
                // argument.
                string fbxArguments = "-i \"" + tempInputFBXPath +  "\" -o \"" + outRawFile + "\"";
                logger.WriteLine(LoggerLevel.LOG,
                    "RunProcess, FileName: " + importerExePath + ", Arguments: " + fbxArguments);

                // Run FBX importer, with no output left from an earlier import of the same name.
                File.Delete(outRawFile);
                // The previous source is disposed and replaced, so StopFBXConverter cancels only
                // the most recent import.
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
                Task<bool> task = BRARIBEXCommonFunc.RunProcess(importerExePath, fbxArguments, cancellationTokenSource.Token);
                // Reading task.Result blocks until RunProcess completes, so the method runs
                // synchronously despite the Task; the boolean is only logged.
                logger.WriteLine(LoggerLevel.LOG, $"The process result : {task.Result}");

                // Remove temporary FBX exe input file.
                File.Delete(tempInputFBXPath);

                // Success is judged by whether the output file exists.
                return File.Exists(outRawFile) ? outRawFile : "";
            }
            catch (Exception ex)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"Import FBX file failed: {ex}");
                return "";
            }
        }

        public static void DoFBXImportStream(string inputFbxFilePath, Action<string> InterruptFunction)
        {
            try
            {
                // The callback is stored in the static field before the null check, so a null
                // argument also clears any earlier callback.
                DoStreamInterrupt = InterruptFunction;
                if(DoStreamInterrupt == null)
                {
                    logger.WriteLine(LoggerLevel.ERROR, "Callback function is not implement");
                    return;
                }
                if (!File.Exists(inputFbxFilePath) || !Path.GetExtension(inputFbxFilePath).Equals(".fbx"))
                {
                    logger.WriteLine(LoggerLevel.ERROR, "Correct input Fbx file not found: " + inputFbxFilePath);
                    return;
                }

                // Prepare App internal storage path.
                if (!Directory.Exists(BRARIBEXConstant.APP_INTERNAL_PATH))
                {
                    Directory.CreateDirectory(BRARIBEXConstant.APP_INTERNAL_PATH);
                }

                // Prepare output raw file path of FBX importer.
                string outRawFile = Path.Combine(BRARIBEXConstant.APP_INTERNAL_PATH,
                    "BRARIBEX_" + Path.GetFileNameWithoutExtension(inputFbxFilePath) + ".txt");

                // Copy input Fbx file to consistent temporary FBX exe input file.
                string tempInputFBXPath = Path.Combine(BRARIBEXConstant.APP_INTERNAL_PATH,
                    "BRARIBEX_" + Path.GetFileName(inputFbxFilePath));
                // A leftover temp copy of the same name is treated as an unfinished earlier
                // import. It is deleted and this call returns without importing, so a retry can
                // then proceed.
                if (File.Exists(tempInputFBXPath))
                {
                    logger.WriteLine(LoggerLevel.ERROR, "Previous work didnot complete, just return");
                    File.Delete(tempInputFBXPath);
                    return;
                }
                File.Copy(inputFbxFilePath, tempInputFBXPath, true);

                // totalTime is reset so that DoGetTotalTime reports only the value
                // GetTotalTimeCallback sets during this import.
                totalTime = 0;
                FbxConverter.RegisterCallback(fbxLoggerCallback, fbxStreamCallback);
                // Frames reach the caller through StreamCallback, which forwards each string to
                // DoStreamInterrupt; the temp copy is deleted once FBXImport returns.
                FbxConverter.FBXImport(GetTotalTimeCallback, tempInputFBXPath);

                // Remove temporary FBX exe input file.
                File.Delete(tempInputFBXPath);
            }
            catch (Exception ex)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"DoFBXImportStream failed: {ex}");
            }
        }

        /// <summary>
        /// Set by the converter during a streamed import and read once by DoGetTotalTime, which
        /// resets it to 0.
        /// </summary>
        private static double totalTime = 0;
        private static void GetTotalTimeCallback(double value)
        {
            totalTime = value;
        }

        private static void LoggerCallback(string value)
        {
            logger.WriteLine(LoggerLevel.LOG, " FbxLib | " + value);
        }

        // Held here so the native library's stored callbacks are not collected.
        private static readonly FbxConverter.LoggerCallback fbxLoggerCallback = LoggerCallback;
        private static readonly FbxConverter.StreamCallback fbxStreamCallback = StreamCallback;

        /// <summary>
        /// Set by DoFBXImportStream; StreamCallback invokes it with each string the library
        /// streams.
        /// </summary>
        private static Action<string> DoStreamInterrupt = null;
        private static void StreamCallback(string value)
        {
            DoStreamInterrupt(value);
        }

        /// <summary>
        /// Read and clear: a second call with no new import in between returns 0.
        /// </summary>
        public static double DoGetTotalTime()
        {
            try
            {
                double outval = totalTime;
                totalTime = 0;
                return outval;
            }
            catch (Exception ex)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"Failed to get total time: {ex}");
                return 0;
            }
        }

        public static string DoGetRawDataPath()
        {
            logger.WriteLine(LoggerLevel.LOG,
                $"DoGetRawDataPath, recorder is null?: {recorder == null}");

            // The recorder's raw path is read twice; an empty path is only logged and still
            // returned to the caller as it is.
            if (recorder != null && String.IsNullOrEmpty(recorder.GetRawDataPath()))
            {
                logger.WriteLine(LoggerLevel.ERROR, "Raw file not found");
            }

            return recorder == null ? "" : recorder.GetRawDataPath();
        }
        public static void StopFBXConverter()
        {
            // Cancels the token handed to RunProcess in DoFBXImport and clears the field, so a
            // second call does nothing.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }
        }

        internal static void DoCreateFakePose(Action cancelDialog)
        {
            // With no recorder the fake-pose calls do nothing, and cancelDialog is not passed on.
            if (recorder != null)
            {
                recorder.CreateFakePose(cancelDialog);
            }
        }

        internal static void DoStopFakePose()
        {
            if (recorder != null)
            {
                recorder.StopFakePose();
            }
        }

        internal static void DoStopFBXImport()
        {
            // Stops the library-side streamed import started by DoFBXImportStream; the
            // cancellation source used by DoFBXImport is not touched.
            FbxConverter.FBXStopImport();
        }
    }
}
