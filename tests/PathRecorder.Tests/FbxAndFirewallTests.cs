/*
 * Tests the FBX export, playback and FBX-to-text jobs and the firewall setup, calling
 * ServiceManager and BRARIBEXEnableFirewall the way the program does. Each FBX test first records
 * half a second through ServiceManagerTests.RecordHalfASecond and keeps the raw text frames. It
 * then exports into a temp folder owned by this test instance, so playback or conversion can be
 * compared line for line with what was recorded. Export removes the raw recording, so the frames
 * must be read before DoFBXExport runs. The firewall test writes a rule list into the file named
 * by NETSH_STATE, runs Init, and reads the file back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PathRecorder.Common;
using PathRecorder.Common.BRARIBEX;
using PathRecorder.Services;
using Xunit;

namespace PathRecorder.Tests
{
    /// <summary>
    /// Export, playback and FBX to text through the FBXConverter stand-in, and the firewall rule
    /// through the cmd.exe/netsh stand-in, as the program calls them.
    /// </summary>
    public class FbxAndFirewallTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test exports into its own fresh temp
        /// folder and cannot see another test's files.
        /// </summary>
        private readonly string exportDir = Directory.CreateTempSubdirectory("PathRecorderExport").FullName;

        /// <summary>
        /// Drops any Mars connection a test left open, so the next test can connect again to a new
        /// port.
        /// </summary>
        public void Dispose()
        {
            ServiceManager.DoDisconnectToMars();
        }

        /// <summary>
        /// Records half a second from the Mars stand-in and exports it; returns the raw frames too.
        /// </summary>
        private string RecordAndExport(string fileName, out string[] frames)
        {
            // Starts from a disconnected state, so RecordHalfASecond's connect is the only live
            // connection.
            ServiceManager.DoDisconnectToMars();
            ServiceManagerTests.RecordHalfASecond(TestEnv.FreePort());
            // Read before exporting, because a successful export deletes the raw text file, as the
            // next test asserts.
            frames = File.ReadAllLines(ServiceManager.DoGetRawDataPath());
            return ServiceManager.DoFBXExport(exportDir, fileName, "10-20-30-00");
        }

        [Fact]
        public void ExportNamesTheFileAndRemovesTheRecording()
        {
            string fbx = RecordAndExport("", out _);
            string raw = ServiceManager.DoGetRawDataPath();
            // With an empty file name, the export is named from the raw file's base name plus "_"
            // and the suffix argument, with an .fbx extension.
            Assert.Equal(Path.Combine(exportDir, Path.GetFileNameWithoutExtension(raw) + "_10-20-30-00.fbx"), fbx);
            Assert.True(File.Exists(fbx));
            Assert.False(File.Exists(raw));
            // Export leaves no stray .fbx next to the raw recording; only the file in exportDir
            // exists.
            Assert.False(File.Exists(Path.ChangeExtension(raw, ".fbx")));
            // After the recording has been consumed, a second export has nothing to write and
            // returns an empty string instead of a path.
            Assert.Equal("", ServiceManager.DoFBXExport(exportDir, "", "10-20-30-00"));

            // A caller-given name is used exactly as given, and the suffix is not added.
            Assert.Equal(Path.Combine(exportDir, "take1.fbx"), RecordAndExport("take1.fbx", out _));
        }

        [Fact]
        public void PlaybackHandsBackTheFramesInOrderWithTheTotalTime()
        {
            string fbx = RecordAndExport("", out string[] frames);
            List<string> played = new List<string>();
            // The callback receives each stored frame as a JSON line, in recorded order.
            ServiceManager.DoFBXImportStream(fbx, frame => played.Add(frame));
            Assert.Equal(frames, played);
            // Frame timestamps are divided by 1000 to give seconds. For example, ts 1000 and 1500
            // give 0.5, which DoGetTotalTime must match to three decimals.
            double span = (JsonSerializer.Deserialize<TrackerData>(frames.Last()).timing.ts
                - JsonSerializer.Deserialize<TrackerData>(frames.First()).timing.ts) / 1000;
            Assert.Equal(span, ServiceManager.DoGetTotalTime(), 3);
            // A second read returns 0, so the total time can be read only once after each
            // playback.
            Assert.Equal(0, ServiceManager.DoGetTotalTime());

            // The copy has the same bytes but a .txt extension. Playing it yields nothing, so the
            // check is on the extension, not on the content.
            string txt = Path.ChangeExtension(fbx, ".txt");
            File.Copy(fbx, txt);
            played.Clear();
            ServiceManager.DoFBXImportStream(txt, frame => played.Add(frame));
            // A missing file also produces no frames and does not throw.
            ServiceManager.DoFBXImportStream(Path.Combine(exportDir, "missing.fbx"), frame => played.Add(frame));
            Assert.Empty(played);
        }

        [Fact]
        public void FbxToTextWritesTheFrames()
        {
            string fbx = RecordAndExport("", out string[] frames);
            // DoFBXImport writes the frames back out as text and returns the new file's path. The
            // content must equal the recorded lines.
            string txt = ServiceManager.DoFBXImport(fbx);
            Assert.Equal(frames, File.ReadAllLines(txt));
            // A non-.fbx input and a missing file both give an empty string instead of a path.
            Assert.Equal("", ServiceManager.DoFBXImport(txt));
            Assert.Equal("", ServiceManager.DoFBXImport(Path.Combine(exportDir, "missing.fbx")));
        }

        /// <summary>
        /// Builds one rule block in the column-padded layout the test writes and reads in the rule
        /// file. The optional note goes just before the blank line that ends the block, so the
        /// blocks split cleanly on "Rule Name:".
        /// </summary>
        private static string Rule(string program, string action = "Allow", string note = "")
        {
            return "Rule Name:                            PathRecorder\n"
                + "----------------------------------------------------------------------\n"
                + "Enabled:                              Yes\n"
                + "Profiles:                             Domain,Private,Public\n"
                + "Protocol:                             UDP\n"
                + $"Program:                              {program}\n"
                + "Security:                             NotRequired\n"
                + $"Action:                               {action}\n" + note + "\n";
        }

        [Fact]
        public void FirewallInitLeavesOneAllowingRuleForThisProgram()
        {
            string state = Path.Combine(exportDir, "firewall-rules.txt");
            // Points the netsh call at this test's rule file, so Init reads and rewrites that file
            // and not the real rule set.
            Environment.SetEnvironmentVariable("NETSH_STATE", state);
            string exe = BRARIBEXConstant.FIREWALL_PROG_EXE_PATH;
            // The starting states are no rule, only another program's rule, two identical rules
            // for this program, and one blocking rule. Each must end as exactly one allowing rule
            // for this program.
            string[] before =
            {
                "",
                Rule("C:\\Other\\Other.exe"),
                Rule(exe) + Rule(exe),
                Rule(exe, "Block"),
            };
            foreach (string rules in before)
            {
                File.WriteAllText(state, rules);
                BRARIBEXEnableFirewall.Init();
                string after = File.ReadAllText(state);
                // Splitting on the rule header and dropping empty pieces counts rule blocks, so
                // duplicates or leftovers fail here.
                Assert.Single(after.Split("Rule Name:", StringSplitOptions.RemoveEmptyEntries));
                Assert.Contains($"Program:                              {exe}\n", after);
                Assert.Contains("Action:                               Allow\n", after);
            }

            // A rule that is already correct, even with an extra Description line, must stay byte
            // for byte as it was, so Init does not rewrite a rule that already allows the program.
            string right = Rule(exe, "Allow", "Description:                          kept\n");
            File.WriteAllText(state, right);
            BRARIBEXEnableFirewall.Init();
            Assert.Equal(right, File.ReadAllText(state));
        }
    }
}
