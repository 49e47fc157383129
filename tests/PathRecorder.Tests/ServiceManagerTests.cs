/*
 * Runs the connect, live stream, record and stream-loss jobs through ServiceManager's static calls
 * against a MarsStandIn listening on a free local port. ServiceManager keeps one shared
 * connection, so every test ends by disconnecting in Dispose. The usual order is connect, then
 * start the real-time stream or recording, then read frames by polling DoGetRealTimeStream. The
 * stream returns the text "Failed" once Mars is gone. RecordHalfASecond is shared with the FBX
 * tests, and the last test checks that generated poses fill a recording until Mars comes back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using PathRecorder.Services;
using PathRecorder.Services.DataRecord;
using Xunit;
using ToolMessage = PathRecorder.Services.DataRecord.ToolMessage;

namespace PathRecorder.Tests
{
    /// <summary>
    /// The connect, live stream, record and stream-loss jobs, through ServiceManager as the
    /// windows call it, against the Mars stand-in.
    /// </summary>
    public class ServiceManagerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own port, so a listener left by one test cannot answer
        /// another.
        /// </summary>
        private readonly int port = TestEnv.FreePort();

        public void Dispose()
        {
            ServiceManager.DoDisconnectToMars();
        }

        /// <summary>
        /// Each stream string and each recorded text line is one JSON-serialised TrackerData.
        /// </summary>
        private static TrackerData Frame(string json)
        {
            return JsonSerializer.Deserialize<TrackerData>(json);
        }

        private static string NextFrame()
        {
            string frame = "";
            // Polls for up to 3 s until the stream has a real frame, skipping empty values and
            // "Failed". After a timeout it returns whatever was read last.
            TestEnv.WaitUntil(() => !string.IsNullOrEmpty(frame = ServiceManager.DoGetRealTimeStream()) && frame != "Failed", 3000);
            return frame;
        }

        [Fact]
        public void ConnectSucceedsAgainstMarsAndFailsOtherwise()
        {
            // The 256 octet fails the address check, and port 80 is below the 1024 minimum, so
            // neither attempt needs a listener.
            Assert.False(ServiceManager.DoConnectToMars("127.0.0.256", port.ToString()));
            Assert.False(ServiceManager.DoConnectToMars("127.0.0.1", "80"));

            Stopwatch sw = Stopwatch.StartNew();
            // With nothing listening on the port, the connect must fail in under 15 s and leave
            // the status as disconnected.
            Assert.False(ServiceManager.DoConnectToMars("127.0.0.1", port.ToString()));
            Assert.True(sw.ElapsedMilliseconds < 15000);
            Assert.False(ServiceManager.GetMarsConnectStatus());

            using (new MarsStandIn(port))
            {
                Assert.True(ServiceManager.DoConnectToMars("127.0.0.1", port.ToString()));
                Assert.True(ServiceManager.GetMarsConnectStatus());
            }
        }

        [Fact]
        public void LiveStreamMovesTrackersAndReportsFailureWhenMarsIsGone()
        {
            MarsStandIn mars = new MarsStandIn(port);
            Assert.True(ServiceManager.DoConnectToMars("127.0.0.1", port.ToString()));
            ServiceManager.DoRealTimeStreamStart();

            TrackerData first = Frame(NextFrame());
            Thread.Sleep(200);
            TrackerData later = Frame(NextFrame());
            // MarsStandIn sends five trackers with port IDs 0, 1, 2, 6 and 7 at 60 fps.
            Assert.Equal(new[] { 0, 1, 2, 6, 7 }, first.trackers.Select(t => (int)t.PortId));
            Assert.Equal(60, first.timing.fr.numerator);
            Assert.True(later.timing.ts > first.timing.ts);
            // After 200 ms the first tracker has moved but the fourth has not, which shows the
            // frames are live and not repeated.
            Assert.NotEqual(first.trackers[0].Tx, later.trackers[0].Tx);
            Assert.Equal(first.trackers[3].Tx, later.trackers[3].Tx);

            mars.Dispose();
            // Closing the listener must switch the stream to "Failed" within 5 s.
            Assert.True(TestEnv.WaitUntil(() => ServiceManager.DoGetRealTimeStream() == "Failed", 5000));
        }

        /// <summary>
        /// Connects to a Mars stand-in on the port and records half a second, waiting for the
        /// completion action.
        /// </summary>
        internal static void RecordHalfASecond(int port)
        {
            using (new MarsStandIn(port))
            {
                Assert.True(ServiceManager.DoConnectToMars("127.0.0.1", port.ToString()));
                ManualResetEventSlim done = new ManualResetEventSlim();
                // The completion runs only after the stop has finished writing the files, so
                // waiting on it orders the later file reads.
                ServiceManager.DoDataRecordStart(() => done.Set());
                Thread.Sleep(500);
                ServiceManager.DoDataRecordStop();
                Assert.True(done.Wait(5000));
            }
        }

        [Fact]
        public void RecordWritesTextAndBinaryFilesThenRunsTheCompletion()
        {
            RecordHalfASecond(port);

            // The raw path names the text file, and the binary file sits beside it with a .bin
            // extension.
            string txt = ServiceManager.DoGetRawDataPath();
            string[] lines = File.ReadAllLines(txt);
            Assert.True(lines.Length > 10);
            Assert.All(lines, l => Assert.Equal(5, Frame(l).trackers.Count));

            byte[] bin = File.ReadAllBytes(Path.ChangeExtension(txt, ".bin"));
            ToolMessage tool = new ToolMessage();
            // The binary starts with a 22-byte tool header recording Calibration at 60 fps.
            Assert.True(tool.UnPackToolHeader(bin.Take(22).ToArray(), out string msg), msg);
            Assert.Equal(enDataType.Calibration, tool.GetDataType());
            Assert.Equal(60f, tool.GetFrameRate());
            int count = 0;
            for (int i = 22; i < bin.Length; count++)
            {
                // Each frame's length is 6 plus the big-endian 16-bit value in its bytes 4 and 5.
                // For example, bytes 0x00, 0x40 give 6 + 64 = 70.
                int length = 6 + (bin[i + 4] << 8 | bin[i + 5]);
                Assert.True(tool.UnPackMessage(bin.Skip(i).Take(length).ToArray(), out var result), result.ToString());
                Assert.Equal(5, tool.GetTrackerData().trackers.Count);
                i += length;
            }
            // The binary may hold one frame fewer than the text file, but never more.
            Assert.InRange(count, lines.Length - 1, lines.Length);
        }

        [Fact]
        public void GeneratedPosesKeepARecordingGoingUntilMarsReturns()
        {
            MarsStandIn mars = new MarsStandIn(port);
            Assert.True(ServiceManager.DoConnectToMars("127.0.0.1", port.ToString()));
            ServiceManager.DoRealTimeStreamStart();
            ManualResetEventSlim recorded = new ManualResetEventSlim();
            ServiceManager.DoDataRecordStart(() => recorded.Set());
            NextFrame();

            // Taking Mars away during a recording must first show up as "Failed" on the stream.
            mars.Dispose();
            Assert.True(TestEnv.WaitUntil(() => ServiceManager.DoGetRealTimeStream() == "Failed", 5000));
            ManualResetEventSlim dialogClosed = new ManualResetEventSlim();
            // Generated poses start after the loss. The callback fires once Mars is reachable
            // again.
            ServiceManager.DoCreateFakePose(() => dialogClosed.Set());
            TrackerData generated = null;
            // Generated frames have no trackers but keep advancing their timestamps, as the check
            // after 300 ms confirms.
            Assert.True(TestEnv.WaitUntil(() => (generated = Frame(NextFrame())).trackers.Count == 0, 3000));
            Thread.Sleep(300);
            Assert.True(Frame(NextFrame()).timing.ts > generated.timing.ts);

            using (new MarsStandIn(port))
            {
                // Bringing a listener back on the same port must end generation and run the
                // callback within 10 s.
                Assert.True(dialogClosed.Wait(10000));
                Assert.True(TestEnv.WaitUntil(() => Frame(NextFrame()).trackers.Count == 5, 3000));
                ServiceManager.DoDataRecordStop();
                Assert.True(recorded.Wait(5000));
            }

            List<int> counts = File.ReadAllLines(ServiceManager.DoGetRawDataPath()).Select(l => Frame(l).trackers.Count).ToList();
            // The first zero-tracker frame must come after real frames, and real five-tracker
            // frames must follow it, so the recording ran across the loss without a break.
            int firstGenerated = counts.IndexOf(0);
            Assert.True(firstGenerated > 0);
            Assert.Contains(5, counts.Skip(firstGenerated));
        }
    }
}
