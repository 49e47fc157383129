/*
 * Static helpers that validate network settings typed by a user, mask IP-like text, turn a
 * millisecond count into a local time and run external programs with redirected output. The port
 * and IP checks first match a regex and only then range-check the numbers, so parsing sees only
 * digit strings. ReplaceIP passes each match to IPMatchReplace. The async RunProcess streams both
 * pipes into a logger while it polls for exit or cancellation; the synchronous one collects both
 * pipes as strings.
 */
using System;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Collections;

namespace PathRecorder.Common.BRARIBEX
{
    class BRARIBEXCommonFunc
    {
        public static bool IsValidPort(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
            {
                return false;
            }
            // At most five digits, so int.Parse cannot overflow. The range then keeps 1024 through
            // 65535: "80" and "70000" fail, "8080" passes, and leading zeros count by value, so
            // "01024" passes.
            string pattern = @"^[0-9]{1,5}$";
            if (Regex.Match(port, pattern).Success)
            {
                if (int.Parse(port) > 1023 && int.Parse(port) <= 65535)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public static bool IsValidIP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return false;
            }
            string pattern = @"^[0-9]{1,3}(\.[0-9]{1,3}){3}$";
            if (Regex.Match(ip, pattern).Success)
            {
                string[] tmpIp = ip.Split(".");
                foreach (string i in tmpIp)
                {
                    if (int.TryParse(i, out int num))
                    {
                        if (num > 255)
                        {
                            return false;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }

        }

        public static string ReplaceIP(string source)
        {
            // The pattern is not anchored, so it also matches IP-like runs inside longer text,
            // including runs whose groups exceed 255.
            var regexpr = "(?:[0-9]{1,3}\\.){3}[0-9]{1,3}";
            var reg = new Regex(regexpr);
            var output = reg.Replace(source, IPMatchReplace);
            return output;
        }

        private static string IPMatchReplace(Match m)
        {
            string[] val = m.Value.Split('.');
            // Only the first two groups are masked, so w.x.y.z becomes xxx.xxx.y.z.
            for (int i = 0; i < 2; i++)
            {
                val[i] = "xxx";
            }

            return string.Join(".", val);

        }

        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // The input is taken as milliseconds added to this fixed local base time; for example,
            // 1500 gives the base plus 1.5 seconds.
            System.DateTime dtDateTime = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Local);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp / 1000).ToLocalTime();
            return dtDateTime;
        }

        public async static Task<bool> RunProcess(string executeFile,string arguments, CancellationToken token)
        {
            // The whole blocking sequence runs on a separate task so the caller can await it. The
            // result is false only when cancellation killed the process; the exit code is never
            // checked.
            return await Task.Factory.StartNew(() => {
                bool success = true;
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = executeFile,
                        Arguments = arguments,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        Verb = "RunAs"
                    }
                };
                process.Start();
                var logger = new LoggerAPI(executeFile);
                // Each pipe is drained line by line on its own task, stdout at LOG level and
                // stderr at ERROR level, so neither buffer fills and blocks the child. A reader
                // stops early once the token is cancelled.
                var logTask = Task.Factory.StartNew(() => {
                    while (!process.StandardOutput.EndOfStream)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        logger.WriteLine(LoggerLevel.LOG, process.StandardOutput.ReadLine());
                    }
                });
                var logErrorTask = Task.Factory.StartNew(() => {
                    while (!process.StandardError.EndOfStream)
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        logger.WriteLine(LoggerLevel.ERROR, process.StandardError.ReadLine());
                    }
                });
                // Polls once a second. On cancellation the process is killed and waited for, so
                // the loop ends at its next check. Both readers are awaited before Close, so no
                // line is read after the process object is released.
                while (!process.HasExited)
                {
                    if (token.IsCancellationRequested)
                    {
                        success = false;
                        process.Kill();
                        process.WaitForExit();
                    }
                    Thread.Sleep(1000);
                }
                logTask.Wait();
                logErrorTask.Wait();

                process.Close();
                return success;
            });
        }

        /// <summary>
        /// Returns [stdout, stderr] as two strings. stderr is read on its own task while stdout is
        /// read, so neither pipe can fill up and stall the child.
        /// </summary>
        public static ArrayList RunProcess(string executeFile, string arguments)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executeFile,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    Verb = "RunAs"
                }
            };
            process.Start();
            String output = "";
            String error = "";
            try
            {
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                error = errorTask.Result;
            }
            catch (Exception e)
            {
                // If reading fails, the error slot holds the exception text instead, and output
                // keeps whatever it already had.
                error = e.ToString();
            }
            process.WaitForExit();
            process.Close();

            // The entries are untyped, so each must be cast back to string; index 0 is stdout and
            // index 1 is stderr.
            return new ArrayList(){ output, error };
        }

    }

}
