using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using PathRecorder.Common.BRARIBEX;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PathRecorder.Tests
{
    /// <summary>
    /// Points the program's data, export and log folders at a temporary folder before any test
    /// runs, and starts the Mars stand-in for the tests that need one.
    /// </summary>
    static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "PathRecorderTests_" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void Init()
        {
            BRARIBEXConstant.APP_INTERNAL_PATH = Path.Combine(Root, "Internal");
            BRARIBEXConstant.APP_OUTPUT_PATH = Path.Combine(Root, "Output");
            BRARIBEXConstant.DATA_PATH = Path.Combine(BRARIBEXConstant.APP_INTERNAL_PATH, BRARIBEXConstant.DATA_ROOT);
            BRARIBEXConstant.FBX_PATH = Path.Combine(BRARIBEXConstant.APP_OUTPUT_PATH, BRARIBEXConstant.FBX_ROOT);
            BRARIBEXConstant.LOG_PATH = Path.Combine(BRARIBEXConstant.APP_OUTPUT_PATH, BRARIBEXConstant.LOG_ROOT);
            BRARIBEXConstant.LOG_EXTRACT_PATH = Path.Combine(BRARIBEXConstant.APP_OUTPUT_PATH, "ExportLogs");
            // The stand-ins for FBXConverter.exe and cmd.exe are found on PATH, as on Windows.
            string stubs = Path.Combine(AppContext.BaseDirectory, "netsh");
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + AppContext.BaseDirectory
                + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(20);
            }
            return condition();
        }

        public static int FreePort()
        {
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }
    }

    /// <summary>
    /// The Mars stand-in (stubs/MarsStandIn) run as its own process on a loopback port.
    /// </summary>
    sealed class MarsStandIn : IDisposable
    {
        private readonly Process process;

        public MarsStandIn(int port)
        {
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "MarsStandIn.dll")}\" {port}")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // The stand-in prints one line once its socket is bound.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
            process.WaitForExit();
            process.Dispose();
        }
    }
}
