/*
 * Checks the rules the recording jobs depend on. These are the MARS and tool message packing and
 * its rejection codes, the FreeD D1 payload on the tool-calibration path, the coordinate and
 * Euler-to-quaternion conversions, and the address, process and logger helpers. The message tests
 * build real packets with the writer side, then corrupt single bytes with With. Each chosen byte
 * trips exactly one check, so the UnpackResult shows which check ran. Reader must unpack a header
 * first, because the header's data type decides how UnPackMessage reads the payload: MARS data for
 * Calibration and a D1 packet for ToolCalibration. Both the Services and Common copies of
 * MarsMessage and ToolMessage are held to the same results.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Abacus.DoublePrecision;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using PathRecorder.Services.DataRecord;
using Xunit;
using static PathRecorder.Services.DataRecord.DataEncrypt;
using MarsMessage = PathRecorder.Services.DataRecord.MarsMessage;
using ToolMessage = PathRecorder.Services.DataRecord.ToolMessage;

namespace PathRecorder.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the MARS and tool message packing, the FreeD D1 path, the
    /// rotation, the address checks and the logger.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Packs one tracker pose with zoom flagged, together with versions, timestamp, frame rate
        /// and timecode, so a round trip can check every part of the message.
        /// </summary>
        private static byte[] PackedMars()
        {
            TrackerData data = new TrackerData(1, 2, 3, 4);
            data.timing.ts = 1234.5;
            data.timing.fr.numerator = 50;
            data.timing.tc.hh = 10;
            data.trackers.Add(new Pose(1.5, -2, 3, 0, 0, 0.6, 0.8, "SN1", new DateTime(2026, 1, 2), PortState.BASE_STATION2) { Zoom = 70000, bZoom = true });
            MarsMessage mars = new MarsMessage();
            mars.SetTrackerData(data);
            return mars.PackMessage();
        }

        [Fact]
        public void MarsMessageRoundTripsAndRejectsBadMessages()
        {
            byte[] packed = PackedMars();
            MarsMessage mars = new MarsMessage();
            Assert.True(mars.UnPackMessage(packed, out UnpackResult ok));
            Assert.Equal(UnpackResult.SUCCESS, ok);
            TrackerData back = mars.GetTrackerData();
            Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { back.VersionMajor, back.VersionMinor, back.VersionBuild, back.VersionRevision });
            Assert.Equal(1234.5, back.timing.ts);
            Assert.Equal(10, back.timing.tc.hh);
            Pose pose = Assert.Single(back.trackers);
            Assert.Equal((1.5, -2.0, 0.8, 70000, PortState.BASE_STATION2), (pose.Tx, pose.Ty, pose.Rw, pose.Zoom, pose.PortId));
            // Only the prefix is compared, which allows for the serial coming back in a wider
            // fixed-size field.
            Assert.StartsWith("SN1", pose.serial);

            // Five bytes is too short for any MARS message, so the length check fails before
            // anything else is read.
            Assert.False(mars.UnPackMessage(packed.Take(5).ToArray(), out UnpackResult result));
            Assert.Equal(UnpackResult.UNEXPECTED_DATA_LENGTH, result);

            // Changing byte 1 leaves the length intact but trips the version check.
            Assert.False(mars.UnPackMessage(With(packed, 1, 2), out result));
            Assert.Equal(UnpackResult.UNSUPPORTED_VERSION, result);

            // Flipping every bit of byte 20 changes a header byte, so the header checksum no
            // longer matches while the version still passes.
            Assert.False(mars.UnPackMessage(With(packed, 20, (byte)~packed[20]), out result));
            Assert.Equal(UnpackResult.INCORRECT_HEADER_CHECKSUM, result);

            // Byte 40 lies past the header, so only the data checksum fails.
            Assert.False(mars.UnPackMessage(With(packed, 40, (byte)~packed[40]), out result));
            Assert.Equal(UnpackResult.INCORRECT_DATA_CHECKSUM, result);
        }

        /// <summary>
        /// A copy of data with one byte changed.
        /// </summary>
        private static byte[] With(byte[] data, int index, byte value)
        {
            // Clones the array so the packed original stays intact for the next corruption.
            byte[] copy = (byte[])data.Clone();
            copy[index] = value;
            return copy;
        }

        /// <summary>
        /// Round-trips a tool header at 59.94 fps and returns the reader. The reader now knows the
        /// data type, which later UnPackMessage calls use to pick the payload format.
        /// </summary>
        private static ToolMessage Reader(enDataType type, out byte[] header)
        {
            ToolMessage writer = new ToolMessage();
            writer.SetDataType(type);
            writer.SetFrameRate(59.94f);
            header = writer.PackToolHeader();
            ToolMessage reader = new ToolMessage();
            Assert.True(reader.UnPackToolHeader(header, out string msg), msg);
            return reader;
        }

        /// <summary>
        /// Wraps a payload in a tool frame with a receive time, in the form a recorder would store
        /// it.
        /// </summary>
        private static byte[] ToolFrame(byte[] payload)
        {
            ToolMessage writer = new ToolMessage();
            writer.SetMarsDataMessage(payload);
            writer.SetRecvTime(new DateTime(2026, 1, 1));
            return writer.PackMessage();
        }

        [Fact]
        public void ToolMessageRoundTripsAndRejectsBadMessages()
        {
            ToolMessage reader = Reader(enDataType.Calibration, out byte[] header);
            Assert.Equal(59.94f, reader.GetFrameRate());
            byte[] frame = ToolFrame(PackedMars());
            Assert.True(reader.UnPackMessage(frame, out UnpackResult ok));
            Assert.Equal(new DateTime(2026, 1, 1), reader.GetRecvTime());
            Assert.Equal(1.5, Assert.Single(reader.GetTrackerData().trackers).Tx);

            // Ten bytes is shorter than a tool frame, so the length check fails.
            Assert.False(reader.UnPackMessage(frame.Take(10).ToArray(), out UnpackResult result));
            Assert.Equal(UnpackResult.UNEXPECTED_DATA_LENGTH, result);
            // Replacing the first byte breaks the frame's format marker.
            Assert.False(reader.UnPackMessage(With(frame, 0, (byte)'X'), out result));
            Assert.Equal(UnpackResult.INCORRECT_TOOL_MESSAGE_FORMAT, result);
            // Flipping byte 8 breaks the tool frame's own checksum.
            Assert.False(reader.UnPackMessage(With(frame, 8, (byte)~frame[8]), out result));
            Assert.Equal(UnpackResult.INCORRECT_TOOL_MESSAGE_CHECKSUM, result);
            // Index 19 + 40 hits byte 40 of the embedded MARS payload, which starts after 19 bytes
            // of tool framing. The tool checksum passes but the embedded data checksum fails.
            Assert.False(reader.UnPackMessage(With(frame, 19 + 40, (byte)~frame[19 + 40]), out result));
            Assert.Equal(UnpackResult.INCORRECT_DATA_CHECKSUM, result);

            // Header byte 11 set to 2 and header byte 17 inverted must each make header unpacking
            // fail.
            Assert.False(new ToolMessage().UnPackToolHeader(With(header, 11, 2), out _));
            Assert.False(new ToolMessage().UnPackToolHeader(With(header, 17, (byte)~header[17]), out _));

            // The Common namespace has its own ToolMessage, and its header must round-trip the
            // data type and frame rate the same way.
            PathRecorder.Common.ToolMessage commonWriter = new PathRecorder.Common.ToolMessage();
            commonWriter.SetDataType(enDataType.ToolCalibration);
            commonWriter.SetFrameRate(59.94f);
            PathRecorder.Common.ToolMessage commonReader = new PathRecorder.Common.ToolMessage();
            Assert.True(commonReader.UnPackToolHeader(commonWriter.PackToolHeader(), out string commonMsg), commonMsg);
            Assert.Equal((enDataType.ToolCalibration, 59.94f), (commonReader.GetDataType(), commonReader.GetFrameRate()));
        }

        [Fact]
        public void UnpackReadsAFieldThatEndsOnTheLastByteAndRejectsOneThatPassesIt()
        {
            DateTime time = new DateTime(2026, 1, 2, 3, 4, 5);
            // Big-endian bytes {1, 0, 2} read as 24 bits give 0x010002, which is 65538.
            byte[] be24 = { 1, 0, 2 };
            byte[] single = BitConverter.GetBytes(2.5f);
            byte[] real = BitConverter.GetBytes(-7.25);
            byte[] ticks = BitConverter.GetBytes(time.Ticks);
            byte[] text = "Mars"u8.ToArray();
            MarsMessage services = new MarsMessage();
            Assert.Equal((0x010002, 2.5f, -7.25, time, "Mars"), (services.Unpack_be24(be24, 0), services.Unpack_float(single, 0),
                services.Unpack_double(real, 0), services.Unpack_datetime(ticks, 0), services.Unpack_string(text, 0, 4)));
            // be16 at offset 1 reads bytes 0 and 2, giving 2. At offset 2 only one byte is left,
            // so the result is int.MinValue. A 4-byte string from offset 1 would run past the end,
            // so it gives an empty string. A field that ends exactly on the last byte is read.
            Assert.Equal((2, int.MinValue, ""), (services.Unpack_be16(be24, 1), services.Unpack_be16(be24, 2), services.Unpack_string(text, 1, 4)));
            // The Common copy of MarsMessage must give the same values for the same inputs.
            PathRecorder.Common.MarsMessage common = new PathRecorder.Common.MarsMessage();
            Assert.Equal((0x010002, 2.5f, -7.25, time, "Mars"), (common.Unpack_be24(be24, 0), common.Unpack_float(single, 0),
                common.Unpack_double(real, 0), common.Unpack_datetime(ticks, 0), common.Unpack_string(text, 0, 4)));
            Assert.Equal((2, int.MinValue, ""), (common.Unpack_be16(be24, 1), common.Unpack_be16(be24, 2), common.Unpack_string(text, 1, 4)));
        }

        [Fact]
        public void ToLeftCoordinateKeepsStatusRawValuesAndLensData()
        {
            Pose right = new Pose(1, 2, 3, 0, 0, 0, 1) { status = 2, Tx_raw = 4, Rw_raw = 0.5 };
            right.SetLenData(true, 10, true, 20, true, 30);
            Pose left = right.ToLeftCoordinate();
            // Right (1, 2, 3) becomes left (3, -1, 2): left Tx is right Tz, left Ty is the negated
            // right Tx, and left Tz is right Ty.
            Assert.Equal((3.0, -1.0, 2.0, Pose.COORDINATE.LEFT), (left.Tx, left.Ty, left.Tz, left.coordinate));
            // The conversion moves only the position and orientation. Status, raw values and the
            // focus, zoom and iris flags and values must carry over unchanged.
            Assert.Equal((2, 4.0, 0.5, true, 10, true, 20, true, 30),
                (left.status, left.Tx_raw, left.Rw_raw, left.bFocus, left.Focus, left.bZoom, left.Zoom, left.bIris, left.Iris));
        }

        [Fact]
        public void FreeDPayloadBecomesAPoseOnTheToolCalibrationPath()
        {
            ToolMessage reader = Reader(enDataType.ToolCalibration, out _);
            D1Message d1 = new D1Message();
            d1.SetID(3);
            d1.SetPanTiltRoll(90, -45.5, 0);
            d1.SetXYZ(1500, -250.5, 0);
            d1.SetZoom(1200);
            Assert.True(reader.UnPackMessage(ToolFrame(d1.PackMessage()), out _));
            Pose pose = Assert.Single(reader.GetTrackerData().trackers);
            // D1 positions are divided by 1000, so 1500 becomes 1.5 and -250.5 becomes -0.2505. ID
            // 3 maps to TRACKER3, the zoom is flagged as present, and focus stays unflagged
            // because it was never set.
            Assert.Equal((1.5, -0.2505, PortState.TRACKER3, true, 1200, false), (pose.Tx, pose.Ty, pose.PortId, pose.bZoom, pose.Zoom, pose.bFocus));
            // Pan 90° becomes a Z rotation of π/2 and tilt -45.5° becomes an X rotation, composed
            // in ZYX order. The pose's quaternion must match this to six decimals.
            Quaternion expected = BRARIBEXRotation.EulerToQuat(new Vector3 { Z = Math.PI / 2, X = -45.5 * Math.PI / 180 }, "ZYX");
            Assert.Equal(expected.I, pose.Rx, 6);
            Assert.Equal(expected.K, pose.Rz, 6);
            Assert.Equal(expected.U, pose.Rw, 6);

            byte[] badD1 = d1.PackMessage();
            // Inverting one byte of the D1 packet makes the FreeD unpack fail, and the tool frame
            // reports that specific result.
            badD1[28] ^= 0xFF;
            Assert.False(reader.UnPackMessage(ToolFrame(badD1), out UnpackResult result));
            Assert.Equal(UnpackResult.UNPACK_FREED_FAILED, result);
        }

        [Fact]
        public void EulerToQuatComposesTheAxesInTheGivenOrder()
        {
            Assert.Equal(Math.PI, BRARIBEXRotation.DegreesToRadians(180), 12);
            double h = Math.Round(Math.Sqrt(0.5), 9);
            // A 90° turn about Z alone gives (0, 0, √½, √½) in I, J, K, U order. Rounding to nine
            // places lets exact tuple equality work.
            Assert.Equal((0, 0, h, h), Rounded(BRARIBEXRotation.EulerToQuat(new Vector3 { Z = Math.PI / 2 }, "ZYX")));

            Vector3 zx = new Vector3 { Z = Math.PI / 2, X = Math.PI / 2 };
            // The same two 90° turns give J = 0.5 in ZYX order and J = -0.5 in XYZ order, so the
            // order string really changes the composition.
            Assert.Equal((0.5, 0.5, 0.5, 0.5), Rounded(BRARIBEXRotation.EulerToQuat(zx, "ZYX")));
            Assert.Equal((0.5, -0.5, 0.5, 0.5), Rounded(BRARIBEXRotation.EulerToQuat(zx, "XYZ")));
        }

        private static (double, double, double, double) Rounded(Quaternion q)
        {
            return (Math.Round(q.I, 9), Math.Round(q.J, 9), Math.Round(q.K, 9), Math.Round(q.U, 9));
        }

        [Fact]
        public void AddressChecksHoldAtTheirEdges()
        {
            // Both ends of each octet's range, 0 and 255, are valid. 256, three parts, five parts
            // and whitespace are all rejected.
            Assert.True(BRARIBEXCommonFunc.IsValidIP("255.255.255.255"));
            Assert.True(BRARIBEXCommonFunc.IsValidIP("0.0.0.0"));
            Assert.False(BRARIBEXCommonFunc.IsValidIP("255.255.255.256"));
            Assert.False(BRARIBEXCommonFunc.IsValidIP("1.2.3"));
            Assert.False(BRARIBEXCommonFunc.IsValidIP("1.2.3.4.5"));
            Assert.False(BRARIBEXCommonFunc.IsValidIP(" "));
            // Ports are valid only from 1024 to 65535. Non-digits and null are rejected without
            // throwing.
            Assert.False(BRARIBEXCommonFunc.IsValidPort("1023"));
            Assert.True(BRARIBEXCommonFunc.IsValidPort("1024"));
            Assert.True(BRARIBEXCommonFunc.IsValidPort("65535"));
            Assert.False(BRARIBEXCommonFunc.IsValidPort("65536"));
            Assert.False(BRARIBEXCommonFunc.IsValidPort("99999"));
            Assert.False(BRARIBEXCommonFunc.IsValidPort("55a"));
            Assert.False(BRARIBEXCommonFunc.IsValidPort(null));
            // The first two octets of every dotted address are masked as xxx, while the last two
            // octets and any port stay visible.
            Assert.Equal("Mars at xxx.xxx.1.20:5500, xxx.xxx.0.1", BRARIBEXCommonFunc.ReplaceIP("Mars at 192.168.1.20:5500, 10.0.0.1"));
        }

        [Fact]
        public async Task RunProcessReadsAChildThatFillsStandardErrorBeforeClosingStandardOutput()
        {
            // The child fills stderr with 200000 bytes before writing to stdout. RunProcess must
            // drain both streams for the child to finish.
            Task<ArrayList> run = Task.Run(() => BRARIBEXCommonFunc.RunProcess("sh", "-c \"head -c 200000 /dev/zero >&2; echo done\""));
            // Racing against a 10 s delay turns a hang into a test failure, not a stuck run.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
            ArrayList output = await run;
            // The result holds stdout first and stderr second.
            Assert.Equal(("done\n", 200000), ((string)output[0], ((string)output[1]).Length));
        }

        [Fact]
        public void LoggerWritesItsLinesToTheLogFile()
        {
            LoggerAPI logger = new LoggerAPI("RuleTests");
            // A GUID makes the line unique, because LogText reads every log file ever written, not
            // only this run's.
            string text = "logged " + Guid.NewGuid();
            logger.WriteLine(LoggerLevel.ERROR, text);
            logger.Flush();
            // Lines are written as "| level | logger name | text", and they may appear after a
            // delay, so the file is polled.
            Assert.True(TestEnv.WaitUntil(() => LogText().Contains("| ERROR | RuleTests | " + text), 5000));

            // A timer-triggered drain ends with nobody waiting; Exit must still write every queued line.
            Thread.Sleep(BRARIBEXConstant.LOG_FLUSH_LOG_LIMIT);
            logger.WriteLine(LoggerLevel.ERROR, "timer " + text);
            Assert.True(TestEnv.WaitUntil(() => LogText().Contains("timer " + text), 5000));
            // Waits briefly so the timer-driven drain has finished before the burst of lines is
            // queued.
            Thread.Sleep(100);
            for (int i = 0; i < 100; i++)
            {
                logger.WriteLine(LoggerLevel.ERROR, $"line {i} " + text);
            }
            Stopwatch exit = Stopwatch.StartNew();
            logger.Exit();
            // Exit must return within 10 s and must have written the last of the 100 queued lines.
            Assert.True(exit.ElapsedMilliseconds < 10000);
            Assert.Contains("line 99 " + text, LogText());
        }

        private static string LogText()
        {
            // Joins every dated log file matching the log name, so the check does not depend on
            // which file the line landed in.
            return string.Concat(Directory.GetFiles(BRARIBEXConstant.LOG_PATH, BRARIBEXConstant.LOG_NAME + "_*.txt").Select(File.ReadAllText));
        }
    }
}
