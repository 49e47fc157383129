/*
 * Writes tagged, timestamped log lines to a rotating set of text files. LoggerAPI filters each
 * line by level and passes it to one lazily created Logger shared by every LoggerAPI instance.
 * Logger echoes each line to Trace and queues it, and a thread started in its constructor writes
 * the queue to a file. At startup that thread deletes the oldest files. A drain starts when the
 * flush interval has passed, the queue grows large, or Flush asks for one, and it ends by
 * signalling flushHandle. Flush and Close coordinate with that thread through the isUpdateLogger
 * and isThreadExit flags and two auto-reset events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using Sc = PathRecorder.Common.BRARIBEX.BRARIBEXConstant;

namespace PathRecorder.Common
{
    /// <summary>
    /// A line is written when its level is at most LOG_DEBUG_LEVEL, so ERROR comes before LOG.
    /// </summary>
    public enum LoggerLevel
    {
        ERROR,
        LOG
    }

    public class LoggerAPI
    {
        /// <summary>
        /// ERROR is 0 and LOG is 1. If the constant is ERROR, LOG lines are dropped before they
        /// reach the Logger.
        /// </summary>
        private static readonly LoggerLevel DEBUG_LEVEL = Sc.LOG_DEBUG_LEVEL;

        // Lock for logger singleton instance creation.
        private static readonly object loggerLock = new object();

        private static Logger mLoggerInstance = null;

        private readonly string TAG = "LoggerAPI";

        /// <summary>
        /// The lock makes racing first calls create only one Logger. Exit does not clear
        /// mLoggerInstance, so later calls get the same instance back.
        /// </summary>
        private static Logger LoggerInstance
        {
            get
            {
                lock (loggerLock)
                {
                    if(mLoggerInstance == null)
                    {
                        mLoggerInstance = new Logger(Sc.LOG_NAME);
                    }
                }
                return mLoggerInstance;
            }
        }
        public LoggerAPI(string tag)
        {
            TAG = tag;
        }

        public void WriteLine(LoggerLevel level, string str)
        {
            if (level <= DEBUG_LEVEL)
            {
                LoggerInstance.WriteLine(level.ToString(), TAG, str);
            }
        }

        public void Flush()
        {
            LoggerInstance.Flush();
        }

        /// <summary>
        /// Flushes first so queued lines reach the file before Close ends the writing thread. That
        /// thread stops at its next loop check without draining what is left.
        /// </summary>
        public void Exit()
        {
            LoggerInstance.Flush();
            LoggerInstance.Close();
        }
    }
    internal class Logger
    {
        // Lock for flush and close.
        private static readonly object loggerLock = new object();

        /// <summary>
        /// Static, and overwritten by every Logger constructor. LogLoop reads it when choosing and
        /// pruning files.
        /// </summary>
        private static string logName = "Unknown";
        private readonly String TAG = "Logger";
        private readonly ConcurrentQueue<String> logQueue = null;
        private readonly Thread logThread = null;
        private readonly EventWaitHandle waitHandle = null;

        // flush
        readonly EventWaitHandle flushHandle = null;

        private DateTime updateTime;
        private String logFilePath = "";

        private bool isUpdateLogger = false;    // logger thread -> main thread
        private bool isThreadExit = false;      // main thread -> logger thread

        /// <summary>
        /// The thread is a foreground thread, the .NET default for new Thread, so the process keeps
        /// running until Close ends the loop.
        /// </summary>
        public Logger(string name)
        {
            logName = name;

            waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            flushHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

            updateTime = DateTime.Now;
            logQueue = new ConcurrentQueue<String>();

            logThread = new Thread(LogLoop);
            logThread.Start();
        }

        /// <summary>
        /// Each line is the local time, level, tag and message, separated by " | ".
        /// </summary>
        public void WriteLine(String level, String tag, String str)
        {
            WriteLine($"{DateTime.Now.ToString("yyyy:MM:dd-HH:mm:ss")} | {level} | {tag} | {str}");
        }

        /// <summary>
        /// Trace gets the line first, so it shows even when the file write later fails. Setting
        /// waitHandle wakes the loop early so it re-checks the drain conditions.
        /// </summary>
        private void WriteLine(String str)
        {
            Trace.WriteLine(str);
            if (logQueue == null)
            {
                return;
            }
            logQueue.Enqueue(str);
            waitHandle.Set();
        }

        private void LogLoop()
        {
            String path = Sc.LOG_PATH;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // The pattern matches every file whose name starts with logName, with any suffix.
            String[] logFiles = Directory.GetFiles(path,
                logName + "*", SearchOption.TopDirectoryOnly);
            
            WriteLine(LoggerLevel.LOG.ToString(),TAG,"Num of files: " + logFiles.Length);
            // With N matching files where N ≥ LOG_MAX_COUNT, the oldest N − LOG_MAX_COUNT + 1 files
            // are deleted, so the new file keeps the count at LOG_MAX_COUNT.
            if (logFiles.Length >= Sc.LOG_MAX_COUNT)
            {
                // The default string order puts this logger's files oldest first, because each
                // name is logName followed by a yyyy-MM-dd_HH-mm-ss stamp, so the loop below
                // deletes the oldest.
                Array.Sort(logFiles);
                int deleteLogCount = logFiles.Length - Sc.LOG_MAX_COUNT + 1;
                WriteLine(LoggerLevel.LOG.ToString(), TAG, "deleteLogCount: " + deleteLogCount);

                foreach (string file in logFiles)
                {
                    if (deleteLogCount <= 0)
                    {
                        break;
                    }
                    // Splits on backslash to get the bare file name. Names that do not start with
                    // logName are skipped and do not count toward deleteLogCount.
                    string[] fileFullPath = file.Split(new char[] { '\\' });
                    if (!fileFullPath[fileFullPath.Length - 1].StartsWith(logName))
                    {
                        continue;
                    }

                    WriteLine(LoggerLevel.LOG.ToString(), TAG, "Delete " + file);
                    System.IO.File.Delete(file);
                    deleteLogCount--;
                }
            }

            // Build the log file name.
            
            logFilePath =  Path.Combine(path, $"{logName}_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")}.txt");
            // The startup lines queued above are still written to this file, because the loop that
            // dequeues them starts only after logFilePath is set.
            WriteLine(LoggerLevel.LOG.ToString(),TAG,"Log file at: "+ logFilePath);

            while (!isThreadExit)
            {
                DateTime curTime = DateTime.Now;
                // Refresh per ms(report frequency)
                if ((curTime - updateTime).TotalMilliseconds >= Sc.LOG_FLUSH_LOG_LIMIT
                    || logQueue.Count >= Sc.LOG_QUEUE_BUFFER_LIMIT
                    || isUpdateLogger)
                {
                    // Once a drain starts, the flag keeps later iterations draining without
                    // re-checking time or count. Each iteration writes one line until the queue is
                    // empty, so lines added meanwhile join the same drain.
                    isUpdateLogger = true;
                    if (isUpdateLogger && logQueue.TryDequeue(out string outputMessage))
                    {
                        try
                        {
                            if (!String.IsNullOrEmpty(logFilePath))
                            {
                                // AppendAllLines opens, appends and closes the file for each line,
                                // and creates the file on the first write.
                                File.AppendAllLines(logFilePath,
                                    new List<string>() {
                                        outputMessage
                                    }
                                );
                            }
                        }
                        catch (Exception e)
                        {
                            // The error goes to Trace only, since a queued line would fail the
                            // same way; the failed line is not retried.
                            Trace.WriteLine("failed to write log " + e.HResult);
                        }
                    }
                    else if (isUpdateLogger)
                    {
                        // Restarts the interval from the end of this drain, clears the request,
                        // and wakes any Flush caller waiting on flushHandle.
                        updateTime = curTime;
                        isUpdateLogger = false;
                        flushHandle.Set();
                    }
                }
                else
                {
                    // Waits until a write, Flush or Close sets waitHandle. The timeout lets a
                    // time-based drain start even when no new lines arrive.
                    waitHandle.WaitOne(Sc.LOG_WAIT_TIMEOUT);
                }
            }
        }

        /// <summary>
        /// Requests a drain and waits up to LOG_FLUSH_WAIT_TIMEOUT for it to finish. If a drain is
        /// already running, waits for that one instead.
        /// </summary>
        public void Flush()
        {
            // The lock serializes Flush and Close callers. If the drain takes longer than
            // LOG_FLUSH_WAIT_TIMEOUT, Flush returns before it finishes.
            lock (loggerLock)
            {
                // A drain that ended with nobody waiting left the event signalled.
                flushHandle.Reset();
                if (isUpdateLogger)
                {
                    flushHandle.WaitOne(Sc.LOG_FLUSH_WAIT_TIMEOUT);
                    return;
                }
                // Sets the request before waking the thread, so the loop starts draining on its
                // very next check.
                isUpdateLogger = true;
                waitHandle.Set();

                WriteLine(LoggerLevel.LOG.ToString(), TAG, "Waiting for flush logger finish.");
                if (isUpdateLogger)
                {
                    flushHandle.WaitOne(Sc.LOG_FLUSH_WAIT_TIMEOUT);
                }
                WriteLine(LoggerLevel.LOG.ToString(), TAG, "Flush logger Finished.");
            }

        }

        public void Close()
        {
            // Close holds the same lock while joining, so a Flush on another thread waits until
            // the loop has exited.
            lock (loggerLock)
            {
                // A second Close returns here, so calling Exit twice is harmless.
                if (isThreadExit)
                {
                    return;
                }

                WriteLine(LoggerLevel.LOG.ToString(), TAG, "Close Log");
                isThreadExit = true;
                // Wakes the loop, which otherwise sleeps up to LOG_WAIT_TIMEOUT before it sees the flag.
                waitHandle.Set();
                if (logThread != null && logThread.IsAlive)
                {
                    // Join has no timeout. It returns only after the loop finishes its current
                    // iteration and sees the flag.
                    logThread.Join();
                }
            }
        }

        public String GetLogPath()
        {
            // Returns an empty string once the writing thread has ended, for example after Close.
            return logThread != null && logThread.IsAlive ? logFilePath : "";
        }
    }
}
