/*
 * Receives tracker messages from a UDP listener, turns each into a JSON pose, and passes it on to
 * a text log, a binary log and a latest-value stream slot. StartRecording starts two writer tasks
 * that drain locked queues filled by OnDataAvailable. StopRecording only clears the flag, and each
 * writer closes itself once its end condition holds. CreateFakePose keeps poses coming from the
 * last real pose at its frame rate, and the first real message that unpacks cancels it. Flags such
 * as isRecording and isStreaming are shared between the UDP callback, the writer tasks and the
 * fake-pose task without locks.
 */
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static PathRecorder.Common.LoggerLevel;

namespace PathRecorder.Services.DataRecord
{
    class DataRecorder
    {
        private readonly LoggerAPI logger;
        private readonly string TAG = "DataRecorder";
        /// <summary>
        /// Set from OnInit; stays false until the listener reports its first message.
        /// </summary>
        private bool isFoundUDPClient = false;
        /// <summary>
        /// Set by OnError and cleared by the next message that unpacks; GetErrorState hides it
        /// while fake poses run.
        /// </summary>
        private bool isUDPFailed = false;
        private bool isFakeData = false;
        private bool isRecording = false;
        private bool isStreaming = false;
        private string rawDataLogPath;
        private string binaryDataLogPath;
        private readonly string exportFilePath = BRARIBEXConstant.DATA_PATH;
        private UDPListener udpListeners;
        /// <summary>
        /// Holds only the newest pose while streaming, so poses that arrive between two GetStream
        /// calls are never read.
        /// </summary>
        private string streamData = null;
        /// <summary>
        /// Reused by every OnDataAvailable call; WriteBinaryFile and CreateFakePose unpack or pack
        /// with their own instances.
        /// </summary>
        private MarsMessage marsMessage = new MarsMessage(0, 0, 0, 0);

        /// <summary>
        /// Text lines waiting for WriteFile; every enqueue and dequeue takes writeLock. The queue
        /// is created by the first StartRecording and kept for later recordings.
        /// </summary>
        System.Collections.Generic.Queue<string> writeBuffer;
        static readonly Object writeLock = new Object();
        /// <summary>
        /// Raw received messages with their receive times, waiting for WriteBinaryFile and guarded
        /// by binaryWriteLock.
        /// </summary>
        System.Collections.Generic.Queue<UDPListenerDataArgs> binaryWriteBuffer;
        static readonly Object binaryWriteLock = new Object();

        CancellationTokenSource rawCancellationTokenSource;
        CancellationTokenSource binCancellationTokenSource;
        Task fileWriteTask;
        Task binaryfileWriteTask;
        CancellationTokenSource createPoseToken;
        /// <summary>
        /// Serialized form of the last real pose that unpacked; GenFakePose copies it.
        /// </summary>
        private string lastPose = "";
        private int errorCnt = 0;
        /// <summary>
        /// enqueue counts poses put in the stream slot and dequeue counts GetStream calls;
        /// StopStream only logs them, and Stop resets them.
        /// </summary>
        private int enqueue;
        private int dequeue;

        /// <summary>
        /// Handlers are attached before Start, so they are in place before the receive thread
        /// raises its first event.
        /// </summary>
        public DataRecorder(string ip, int port)
        {
            logger = new LoggerAPI(TAG);
            udpListeners = new UDPListener(ip, port);
            udpListeners.OnInit += OnInit;
            udpListeners.OnDataAvailable += OnDataAvailable;
            udpListeners.OnError += OnError;
            udpListeners.Start();
        }

        public bool GetInitState()
        {
            return isFoundUDPClient;
        }

        /// <summary>
        /// While fake poses replace real data, a UDP failure is not reported: with both flags set,
        /// this returns false.
        /// </summary>
        public bool GetErrorState()
        {
            if(isUDPFailed == true && isFakeData == true)
            {
                return false;
            }
            return isUDPFailed;
        }

        public void OnInit(object sender, UDPListenerInitArgs args)
        {
            args.eventFinished = true;
            isFoundUDPClient = args.isFoundUDPClient;
        }

        public void OnDataAvailable(object sender, UDPListenerDataArgs args)
        {
            if (args.data == null)
            {
                return;
            }

            // A message that fails to unpack is logged and dropped. It reaches neither log nor the
            // stream, leaves lastPose as it was, and does not clear the error flag.
            if(marsMessage.UnPackMessage(args.data, out var unpackResult) == false)
            {
                logger.WriteLine(LOG, $"Failed to unpack message from mars with error : {unpackResult}");
                return;
            }

            string serializeDataStr = JsonSerializer.Serialize(marsMessage.GetTrackerData());

            // Real data takes over from fake data: the first good message stops the fake-pose task
            // through its token.
            isUDPFailed = false;
            if (isFakeData == true)
            {
                isFakeData = false;
                if (createPoseToken != null)
                {
                    createPoseToken.Cancel();
                }
            }

            // The serialized pose goes to the text queue and the raw bytes with their receive time
            // go to the binary queue.
            if (isRecording == true)
            {
                lock (writeLock)
                {
                    writeBuffer.Enqueue(serializeDataStr);
                }
            }

            if(isRecording == true)
            {
                lock (binaryWriteLock)
                {
                    binaryWriteBuffer.Enqueue(args);
                }
            }

            if (isStreaming == true)
            {
                enqueue++;
                streamData = serializeDataStr;
            }

            lastPose = serializeDataStr;
        }

        public void OnError(object sender, UDPListenerErrorArgs args)
        {
            errorCnt++;
            // Logs the first error and then every hundredth (1, 100, 200, ...), so a dead link
            // does not flood the log; every error still sets isUDPFailed.
            if(errorCnt == 1 || errorCnt % 100 == 0)
            {
                logger.WriteLine(ERROR, $"OnError: {args.exception}, error count: {errorCnt}");
            }
            
            isUDPFailed = true;
        }

        public string GetRawDataPath()
        {
            return rawDataLogPath;
        }

        public void StartRecording(Action DoAfterComplete)
        {
            // Both files share one base name of the form RawData_yyyy-MM-dd_HH-mm-ss and differ
            // only in .txt and .bin. A second start within the same second reuses the names: the
            // text file is appended to and the binary file is overwritten.
            var logPath = "RawData_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            rawDataLogPath = Path.Combine(exportFilePath, logPath + ".txt");
            binaryDataLogPath = Path.Combine(exportFilePath, logPath + ".bin");

            if (!Directory.Exists(exportFilePath))
            {
                Directory.CreateDirectory(exportFilePath);
            }

            if (writeBuffer == null)
            {
                writeBuffer = new System.Collections.Generic.Queue<string>();
            }

            if (binaryWriteBuffer == null)
            {
                binaryWriteBuffer = new System.Collections.Generic.Queue<UDPListenerDataArgs>();
            }

            // The flag is set before the writers start; otherwise an empty queue with the flag
            // still false would meet their end condition on the first pass.
            isRecording = true;
            logger.WriteLine(LOG, "Start Recording, record at file " + rawDataLogPath);

            rawCancellationTokenSource = new CancellationTokenSource();
            fileWriteTask = new Task(() =>
            {
                WriteFile(rawCancellationTokenSource.Token);
            });

            fileWriteTask.Start();
            // DoAfterComplete runs when the text writer ends, whether through its own cancel or
            // after WriteFile catches an exception; it does not wait for the binary writer.
            fileWriteTask.ContinueWith(task =>
            {
                logger.WriteLine(LOG, $"FileWriteTask ContinueWith" +
                    $", IsCanceled: {task.IsCanceled}, IsCompleted: {task.IsCompleted}, IsFaulted: {task.IsFaulted}");
                DoAfterComplete.Invoke();
            }, TaskContinuationOptions.None);

            binCancellationTokenSource = new CancellationTokenSource();
            binaryfileWriteTask = new Task(() =>
            {
                WriteBinaryFile(binCancellationTokenSource.Token);
            });

            binaryfileWriteTask.Start();
        }

        public void StopRecording()
        {
            //Stop UDP packet enqueue to writeBuffer, when writeBuffer be dequeue complete, will cancel task and be return directly
            logger.WriteLine(LOG, "Stop Recording");
            isRecording = false;
        }

        /// <summary>
        /// Drains the whole queue under the lock on each pass, writing and flushing line by line.
        /// Once the queue is empty and recording has stopped, it cancels its own token and closes
        /// the writer, and the next pass sees the token and leaves the loop. This is how
        /// StopRecording finishes the file without waiting for it.
        /// </summary>
        private void WriteFile(CancellationToken token)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(rawDataLogPath, true, Encoding.Default))
                {
                    while (true)
                    {
                        if (token.IsCancellationRequested == true)
                        {
                            logger.WriteLine(LOG, "WriteFile IsCancellationRequested trigger");
                            break;
                        }

                        lock (writeLock)
                        {
                            while (writeBuffer.TryDequeue(out string data))
                            {
                                sw.WriteLine(data);
                                sw.Flush();
                            }
                        }
                        if (writeBuffer.Count == 0 && isRecording == false)
                        {
                            rawCancellationTokenSource.Cancel();
                            rawCancellationTokenSource.Dispose();
                            sw.Close();
                        }
                        // Pauses about a millisecond between passes so the loop does not spin
                        // while the queue is empty.
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the file, ends this writer, and the continuation
                // set in StartRecording still runs.
                logger.WriteLine(ERROR, $"Write BRARIBEX raw data failed: {ex}");
            }
        }

        /// <summary>
        /// Writes one header built from the first frame that unpacks, then every queued message
        /// wrapped with its receive time, flushing after each. It ends like WriteFile but tests the
        /// text queue's count together with isRecording. It sleeps only while recording, so after a
        /// stop it loops without pausing until that condition holds.
        /// </summary>
        void WriteBinaryFile(CancellationToken token)
        {
            try
            {
                using (FileStream fs = File.Open(binaryDataLogPath, FileMode.Create))
                {
                    BinaryWriter bw = new BinaryWriter(fs);

                    var toolMessage = new ToolMessage();
                    // Its own MarsMessage, since the UDP callback unpacks into marsMessage meanwhile.
                    var frameMessage = new MarsMessage(0, 0, 0, 0);
                    bool isFirstFrame = true;
                    while (true)
                    {
                        if (token.IsCancellationRequested == true)
                        {
                            logger.WriteLine(LOG, "WriteBinaryFile IsCancellationRequested trigger");
                            break;
                        }

                        lock (binaryWriteLock)
                        {
                            while (binaryWriteBuffer.TryDequeue(out UDPListenerDataArgs binaryData))
                            {
                                // The header needs the frame rate, which only a decoded message
                                // supplies. A frame that fails to unpack is skipped and the next
                                // one is tried as the first, so until one unpacks nothing is
                                // written.
                                if(isFirstFrame == true)
                                {
                                    if (frameMessage.UnPackMessage(binaryData.data, out var unpackResult) == false)
                                    {
                                        logger.WriteLine(LOG, $"Failed to unpack message from mars with error : {unpackResult}");
                                        continue;
                                    }
                                    var sample = frameMessage.GetTrackerData();


                                    toolMessage.SetDataType(enDataType.Calibration);
                                    // The header is tagged as Calibration and takes the frame-rate
                                    // numerator as a float.
                                    toolMessage.SetFrameRate((float)sample.timing.fr.numerator);

                                    bw.Write(toolMessage.PackToolHeader());
                                    isFirstFrame = false;
                                }

                                // Every message, the first included, follows the header with its
                                // raw bytes and receive time.
                                toolMessage.SetMarsDataMessage(binaryData.data);
                                toolMessage.SetRecvTime(binaryData.receTime);
                                bw.Write(toolMessage.PackMessage());
                                bw.Flush();
                            }
                        }

                        if (writeBuffer.Count == 0 && isRecording == false)
                        {
                            binCancellationTokenSource.Cancel();
                            binCancellationTokenSource.Dispose();

                            bw.Close();
                        }

                        if (isRecording == true)
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLine(LOG, $"Failed to saving binary file : {ex}");
            }
        }

        /// <summary>
        /// Clears the slot so GetStream returns an empty string until a new pose arrives.
        /// </summary>
        public void StartStream()
        {
            logger.WriteLine(LOG, "Start Streaming");
            streamData = "";
            isStreaming = true;
        }

        public void StopStream()
        {
            logger.WriteLine(LOG, $"Stop Streaming, enqueue: {enqueue}, dequeue: {dequeue}");
            isStreaming = false;
        }

        /// <summary>
        /// Returns the newest pose, or an empty string. Reading does not clear the slot, so
        /// repeated calls between messages return the same pose, and each call counts toward
        /// dequeue.
        /// </summary>
        public string GetStream()
        {
            dequeue++;
            if (String.IsNullOrEmpty(streamData))
            {
                return "";
            }
            return streamData;
        }

        /// <summary>
        /// Detaches the handlers before stopping the listener and then drops it, so a second Stop
        /// only resets the counters and logs.
        /// </summary>
        public void Stop()
        {
            if (udpListeners != null)
            {
                udpListeners.OnInit -= OnInit;
                udpListeners.OnDataAvailable -= OnDataAvailable;
                udpListeners.OnError -= OnError;

                udpListeners.Stop();
                udpListeners = null;
            }
            enqueue = 0;
            dequeue = 0;
            
            logger.WriteLine(LOG, "DataRecorder Stopped");
        }

        /// <summary>
        /// Feeds poses derived from lastPose into the same queues and stream slot as real data, at
        /// the pose's frame rate, until createPoseToken is cancelled by StopFakePose or by a real
        /// message. Timing spins on a Stopwatch instead of sleeping, and cancelDialog runs when the
        /// task ends.
        /// </summary>
        internal void CreateFakePose(Action cancelDialog)
        {
            // Zero marks these as unset. GenFakePose fills them from the first pose, and they keep
            // their values between calls through ref for the life of the task.
            double fps = 0;
            double timeTick = 0;
            isFakeData = true;
            createPoseToken = new CancellationTokenSource();
            Task t = new Task(() =>
            {
                Stopwatch dx = Stopwatch.StartNew();
                long processTickBias = 0;
                int count = 0;
                while (true)
                {
                    if (createPoseToken.IsCancellationRequested == true)
                    {
                        logger.WriteLine(LOG, "Create pose work IsCancellationRequested trigger");
                        return;
                    }
                    //create tracker data
                    string dataStr = GenFakePose(ref fps, ref timeTick);

                    // Logs on counts 0, 100, 200 and so on.
                    if (count % 100 == 0)
                    {
                        logger.WriteLine(LOG, $"Gen fake data, Time tick: {timeTick}, fps: {fps}, count: {count}");
                    }
                    count++;

                    //process tracker data
                    double sleepMsMax = (1.0 / fps * 1000) * (1 + BRARIBEXConstant.TIME_DIFF_TOLERATE);
                    // The allowed wait is one frame period, 1000/fps ms (about 16.67 ms at 60
                    // fps), widened and narrowed by TIME_DIFF_TOLERATE; a wait outside it is only
                    // logged.
                    double sleepMsMin = (1.0 / fps * 1000) * (1 - BRARIBEXConstant.TIME_DIFF_TOLERATE);
                    if (isRecording == true)
                    {
                        lock (writeLock)
                        {
                            writeBuffer.Enqueue(dataStr);
                        }
                    }

                    if (isRecording == true)
                    {
                        lock (binaryWriteLock)
                        {
                            // The binary log needs message bytes, so the JSON pose is turned back
                            // into TrackerData, packed by a fresh MarsMessage and stamped with the
                            // current time as its receive time.
                            var trackerData = JsonSerializer.Deserialize<TrackerData>(dataStr);

                            MarsMessage marsMessage = new MarsMessage(0, 0, 0, 0);
                            marsMessage.SetTrackerData(trackerData);
                            var marsDataMessage = marsMessage.PackMessage();

                            UDPListenerDataArgs newBinaryData = new UDPListenerDataArgs()
                            {
                                data = marsDataMessage,
                                receTime = DateTime.Now
                            };

                            binaryWriteBuffer.Enqueue(newBinaryData);
                        }
                    }

                    if (isStreaming == true)
                    {
                        enqueue++;
                        streamData = dataStr;
                    }

                    // Ticks to wait this frame: one period in Stopwatch ticks minus the overshoot
                    // of the last wait. With a 10,000,000 Hz Stopwatch at 60 fps the period is
                    // 166666 ticks, so a 500-tick overshoot makes the next wait 166166.
                    long currentFrequency = (long)(Math.Floor(Stopwatch.Frequency / fps) - processTickBias);
                    processTickBias = 0;
                    //log exceed time
                    if(currentFrequency < 0)
                    {
                        logger.WriteLine(LOG, $"Too much bias({currentFrequency}), get the pose immediatly");

                        // A deficit larger than a whole period is carried into the next frame
                        // rather than dropped, and this frame is emitted without waiting.
                        processTickBias = Math.Abs(currentFrequency);
                        currentFrequency = 0;
                    }

                    //sleep
                    long start = dx.ElapsedTicks + currentFrequency;
                    // The wait spins on ElapsedTicks until the target tick, which keeps a core
                    // busy but times each frame to the tick.
                    var time = dx.ElapsedMilliseconds;
                    long now = 0;
                    do
                    {
                        now = dx.ElapsedTicks;
                    }
                    while (now < start);

                    var duration = (dx.ElapsedMilliseconds - time);
                    if (duration > sleepMsMax || duration < sleepMsMin)
                    {
                        logger.WriteLine(LOG, $"Sleep duration is over tolerance: {duration}");
                    }
                    // Ticks past the target become the bias taken off the next wait.
                    processTickBias += (now - start);
                }

            }, createPoseToken.Token);
            t.Start();
            t.ContinueWith(task =>
            {
                logger.WriteLine(LOG, $"Create fake Pose Task ContinueWith" +
                    $", IsCanceled: {task.IsCanceled}, IsCompleted: {task.IsCompleted}, IsFaulted: {task.IsFaulted}");
                cancelDialog.Invoke();
            }, TaskContinuationOptions.None);
        }

        /// <summary>
        /// Copies lastPose, so at least one real pose must have arrived first. The first call takes
        /// fps from the pose's frame-rate numerator and starts the timestamp DATA_WAITING_COUNT *
        /// 1000 after the pose's ts. Each call then advances it by 1000/fps, e.g. by 20 per pose at
        /// 50 fps. Both tracker lists are emptied, so fake poses carry no tracker entries.
        /// </summary>
        private string GenFakePose(ref double fps, ref double timeTick)
        {
            var data = JsonSerializer.Deserialize<TrackerData>(lastPose);

            if (fps == 0)
                fps = data.timing.fr.numerator;

            if (timeTick == 0)
                timeTick = data.timing.ts + BRARIBEXConstant.DATA_WAITING_COUNT * 1000;

            timeTick = timeTick + 1000.0 / fps;
            data.timing.ts = timeTick;
            data.trackers.Clear();
            data.TrackersRaw.Clear();

            return JsonSerializer.Serialize(data);
        }

        /// <summary>
        /// Acts only while fake data runs; the task then exits on its next check, and its
        /// continuation calls cancelDialog.
        /// </summary>
        internal void StopFakePose()
        {
            if (isFakeData == true)
            {
                isFakeData = false;
                createPoseToken?.Cancel();
            }
        }
    }
}
