/*
 * Makes sure Windows Firewall has an inbound UDP allow rule named PathRecorder for this program's
 * exe. Init reads the existing rules through netsh. It adds a rule when none qualifies, or deletes
 * by name and adds again when the listing shows several entries, a blocked or secured rule, or a
 * program path other than the exe. Every netsh call runs through cmd.exe with its output
 * redirected, and the logger is created in Init before the helpers write to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PathRecorder.Common.BRARIBEX
{
    //This Function requires administrator privilege.
    class BRARIBEXEnableFirewall
    {
        private static string TAG = "BRARIBEXEnableFirewall";
        private static LoggerAPI logger;
        /// <summary>
        /// Compared case-insensitively with the Program field of the existing rule.
        /// </summary>
        private static readonly string programExePath = BRARIBEXConstant.FIREWALL_PROG_EXE_PATH;
        internal static void Init()
        {
            logger = new LoggerAPI(TAG);
            // An empty array means no enabled, UDP, all-profile allow rule was found, so one is
            // added.
            string[] exe = FirewallShowRule();
            if (exe.Length == 0) {
                FirewallSetRule("add");
                return;
            }
            // Several entries mean several qualifying rules, or qualifying rules followed by the
            // blocked marker; all of them are removed by name before a single rule is added.
            if (exe.Length > 1) {
                FirewallSetRule("delete");
                FirewallSetRule("add");
                return;
            }
            // A lone marker string from a blocked or secured rule never equals the exe path, so it
            // also leads to replacing the rule.
            if (!exe[0].ToLower().Equals(programExePath.ToLower()))
            {
                FirewallSetRule("delete");
                FirewallSetRule("add");
                return;
            }
            else
            {
                logger?.WriteLine(LoggerLevel.LOG,"Has already had an appropriate PathRecorder firewall rule.");
                return;
            }
        }

        //don't know what happend when have multiple same name rule.
        private static void FirewallSetRule(string action)
        {
            string actionCmd = "";
            // Any action other than "add" issues the delete command.
            if (action.Equals("add"))
            {
                // https://docs.microsoft.com/en-us/troubleshoot/windows-server/networking/netsh-advfirewall-firewall-control-firewall-behavior
                actionCmd = "netsh advfirewall firewall add rule name = \"PathRecorder\" dir =in " +
                "action = allow program = \"" + programExePath + "\" enable = yes profile = Any protocol = UDP";
            }
            else
            {
                actionCmd = "netsh advfirewall firewall delete rule name=\"PathRecorder\"";
            }
            Process _process = new Process
            {
                StartInfo = {
                    FileName = "cmd.exe",
                    //when launch command print English.
                    Arguments = "/c chcp 437 & " + actionCmd,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    Verb = "RunAs"
                }

            };

            _process.Start();//start

            //subsequent cmd info is output to output and displayed here
            StreamReader cmdStreamReader = _process.StandardOutput;
            // The output is read to the end before WaitForExit, so a full pipe cannot stall netsh;
            // only stdout is redirected.
            string readOneLine = cmdStreamReader.ReadToEnd();

            //close cmd window
            cmdStreamReader.Close();
            _process.WaitForExit();
            _process.Close();
            // Success is judged only by netsh printing "Ok."; otherwise nothing is logged and the
            // caller is not told.
            if (readOneLine.Contains("Ok."))
            {
                logger?.WriteLine(LoggerLevel.LOG,action + " PathRecorder firewall rule successfully.");
            }
            return;
        }

        private static string[] FirewallShowRule()
        {
            List<string> ruleExe = new List<string>();
            string programPath = "";
            // These values are kept across rules in the listing and are overwritten as each rule's
            // lines are read.
            bool Enable = false, ProfilePublic = false, Protocol = false, Security = false;


            //not exist, return empty list
            using (var _process = new Process())
            {
                _process.StartInfo.FileName = "cmd.exe";
                _process.StartInfo.Arguments = "/c chcp 437 & netsh advfirewall firewall show rule name=\"PathRecorder\" verbose";
                _process.StartInfo.UseShellExecute = false;
                _process.StartInfo.RedirectStandardOutput = true;
                _process.StartInfo.CreateNoWindow = true;
                _process.StartInfo.Verb = "RunAs";
                _process.Start();//start

                //subsequent cmd info is output to output and displayed here
                StreamReader cmdStreamReader = _process.StandardOutput;
                string readOneLine;
                while ((readOneLine = cmdStreamReader.ReadLine()) != null)
                {
                    if (readOneLine.StartsWith("Enabled"))
                    {
                        Enable = readOneLine.Replace("Enabled:", "").Trim().Equals("Yes");
                    }

                    if (readOneLine.StartsWith("Profiles"))
                    {
                        ProfilePublic = readOneLine.Replace("Profiles:", "").Trim().Equals("Domain,Private,Public");
                    }
                    if (readOneLine.StartsWith("Protocol"))
                    {
                        Protocol = readOneLine.Replace("Protocol:", "").Trim().Equals("UDP");
                    }
                    if (readOneLine.StartsWith("Program"))
                    {
                        programPath = readOneLine.Replace("Program:", "").Trim();
                    }
                    //check security require encryption
                    if (readOneLine.StartsWith("Security"))
                    {
                        Security = !readOneLine.Replace("Security:", "").Trim().Equals("NotRequired");
                    }
                    // Decisions are made on the Action line, using values read from the lines
                    // before it. Rules that are disabled or not UDP add nothing to the result.
                    if (Enable && Protocol)
                    {
                        if (readOneLine.StartsWith("Action"))
                        {
                            // An allowing, unsecured rule is recorded only when its profiles are
                            // exactly Domain,Private,Public. A rule for Private only is ignored,
                            // so Init then adds another rule if nothing else qualifies.
                            if (!Security && readOneLine.Replace("Action:", "").Trim().Equals("Allow"))
                            {
                                if (ProfilePublic)
                                {
                                    ruleExe.Add(programPath);
                                }
                            }
                            else
                            {
                                // A blocking or secured rule stops parsing at once, and a marker
                                // string is appended so that Init replaces the rule.
                                logger?.WriteLine(LoggerLevel.LOG, "has had blocked or secured PathRecorder firewall rule.");
                                ruleExe.Add("blocked PathRecorder rule");
                                return ruleExe.ToArray();
                            }
                        }
                    }

                }

                //close cmd window
                cmdStreamReader.Close();
                _process.WaitForExit();
                _process.Close();
                // Holds the program paths of qualifying rules in listing order.
                return ruleExe.ToArray();
            }
        }
    }
}
