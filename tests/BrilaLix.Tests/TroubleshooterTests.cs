/*
 * Runs end-to-end tests that drive HD-Troubleshooter.exe through TroubleshooterRun. Each test
 * builds a JSON manifest with Manifest and prepares the files, registry values or served downloads
 * that its detection and solutions use. It then starts the troubleshooter, posts a message through
 * the product, and waits for stats posted to the loopback host. Results are checked on files,
 * Stats, and the registry values TroubleshooterExecutedIssues and TroubleshooterFrequencyJson.
 * Several tests post a second time to see how an issue that was already handled is reported.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Text;
using BrilaLix.renviNo.Common;
using Microsoft.CSharp;
using Xunit;

namespace BrilaLix.Tests
{
    /* End to end: the BrilaLix stand-in posts a window message to the real HD-Troubleshooter.exe */
    public class TroubleshooterTests
    {
        /// <summary>
        /// Builds one version "AllVersion" with one issue and one combination "1". Every single
        /// quote becomes a double quote at the end, so detection and solutions are written with
        /// single quotes and cannot hold a literal one. checkRunning is lowercased to true or false
        /// for JSON.
        /// </summary>
        public static string Manifest(string issue, string detection, string solutions, bool checkRunning = true)
        {
            return ("{'Versions':{'Version':[{'Value':'AllVersion','Issues':{'Issue':[{'Value':'" + issue +
                "','CheckIfBrilaLixRunning':" + checkRunning.ToString().ToLower() + ",'Combinations':[{'Value':'1','Detection':" + detection +
                ",'Solutions':[" + solutions + "]}]}]}}]}}").Replace('\'', '"');
        }

        /// <summary>
        /// The shebang and chmod +x make the file directly executable, whatever its extension.
        /// </summary>
        private static string Script(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            TroubleshooterRun.Run("chmod", "+x \"" + path + "\"");
            return path;
        }

        [Fact]
        public void StuckAtLoadingRunsTheExeThenReportsNotSolvedWhileItIsStillDetected()
        {
            // The script written below stores its first argument in ran.txt, so "fixed" there
            // proves the argument was passed.
            string solution = "{'Type':'RunExe','ExecuteDir':'InstallDir','RelativePath':'fix.exe','Argument':'fixed'}";
            using (TroubleshooterRun run = new TroubleshooterRun())
            {
                run.WriteManifest(Manifest("StuckAtLoading",
                    "{'Programming':{'Method':'StuckAtLoadingProgrammingMethod','ReturnValue':'True'}}", solution));
                RegistryManager.Instance.TroubleshooterTestStuckAtLoading = "1";
                Script(Path.Combine(run.InstallDir, "fix.exe"), "echo \"$1\" > \"" + run.DataDir + "/ran.txt\"");
                run.StartTroubleshooter();
                run.Post(1088);
                run.WaitForStat("solution_applied StuckAtLoading");
                Assert.Equal("fixed", File.ReadAllText(Path.Combine(run.DataDir, "ran.txt")).Trim());
                // After the first round the executed issue is recorded by name.
                Assert.Equal("StuckAtLoading", RegistryManager.Instance.TroubleshooterExecutedIssues);

                // Nothing changed the detection inputs, so the second round finds the issue again,
                // reports not_solved and clears the record to "".
                run.StartTroubleshooter();
                run.Post(1088);
                run.WaitForStat("not_solved StuckAtLoading");
                // This matches whole list entries, so "not_solved StuckAtLoading" does not count
                // as "solved StuckAtLoading".
                Assert.DoesNotContain("solved StuckAtLoading", run.Stats);
                Assert.Equal("", RegistryManager.Instance.TroubleshooterExecutedIssues);
            }
        }

        [Fact]
        public void BlackScreenAsksTheUserAndDownloadsTheFileKeepingABackupThenReportsSolved()
        {
            using (TroubleshooterRun run = new TroubleshooterRun())
            {
                // The first solution is a dialog, and the second downloads HostUrl/gl.cfg into
                // DataDir.
                run.WriteManifest(Manifest("BlackScreen",
                    "{'FileExists':[{'Dir':'DataDir','RelativePath':'broken.flag','ShouldExist':false}]}",
                    "{'Type':'ShowDialogBox','MessageTag':'TROUBLESHOOTER_TEXT'}," +
                    "{'Type':'CopyFile','IsSourceCloud':true,'SourceRelativePath':'" + run.HostUrl + "/gl.cfg','DestinationDir':'DataDir','DestinationRelativePath':'gl.cfg'}"));
                // The key matches the URL path used in the CopyFile solution.
                run.Served["/gl.cfg"] = Encoding.UTF8.GetBytes("new");
                File.WriteAllText(Path.Combine(run.DataDir, "broken.flag"), "");
                File.WriteAllText(Path.Combine(run.DataDir, "gl.cfg"), "old");
                run.StartTroubleshooter();
                run.Post(1089);
                // Return is OK, so the download solution goes ahead.
                TroubleshooterRun.AnswerDialog("Return");
                run.WaitForStat("solution_applied BlackScreen");
                Assert.Equal("new", File.ReadAllText(Path.Combine(run.DataDir, "gl.cfg")));
                // The earlier contents survive in a .bak copy beside the replaced file.
                Assert.Equal("old", File.ReadAllText(Path.Combine(run.DataDir, "gl.cfg.bak")));

                // With the flag gone, the second round reports solved instead of not_solved.
                File.Delete(Path.Combine(run.DataDir, "broken.flag"));
                run.StartTroubleshooter();
                run.Post(1089);
                run.WaitForStat("solved BlackScreen");
                Assert.DoesNotContain("not_solved BlackScreen", run.Stats);
            }
        }

        /// <summary>
        /// Compiles a small console program that writes "cloud" to the path given as its first
        /// argument. The exe is written into the sandbox folder and its bytes are returned, so the
        /// host can serve them.
        /// </summary>
        private static byte[] ManagedExe(string dir)
        {
            CompilerParameters options = new CompilerParameters();
            options.GenerateExecutable = true;
            options.OutputAssembly = Path.Combine(dir, "cloudfix.exe");
            CompilerResults res = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class P { static int Main(string[] a) { System.IO.File.WriteAllText(a[0], \"cloud\"); return 0; } }");
            Assert.Empty(res.Errors);
            return File.ReadAllBytes(options.OutputAssembly);
        }

        [Fact]
        public void GoogleRpcAppliesEverySolutionKindThenReportsSolvedOnTheNextMessage()
        {
            using (TroubleshooterRun run = new TroubleshooterRun())
            {
                // Passed as the cloud exe's argument, so this file's contents show whether that
                // exe ran.
                string cloudRan = Path.Combine(run.DataDir, "cloud.txt");
                // The detection needs GlState's JSON field renderer equal to "broken", and "rpc
                // failed" found twice in DataDir/Logs/Player.log. The solutions run a programming
                // check, a contact-support dialog, a downloaded exe and a local file copy.
                run.WriteManifest(Manifest("GoogleRPC",
                    "{'RegValue':[{'Name':'GlState','ShouldExist':true,'IsJson':true,'JsonName':'renderer','Value':'broken','ShouldMatch':true}]," +
                    "'Logs':[{'Value':'rpc failed','LogFile':'Player.log','RelativePath':'Logs','Count':2}]}",
                    "{'Type':'Programming','Value':'check','Method':'GoogleRPCProgrammingMethod','ReturnValue':'True'}," +
                    "{'Type':'ContactSupportDialog','MessageTag':'TROUBLESHOOTER_TEXT'}," +
                    "{'Type':'RunExe','IsSourceCloud':true,'CloudUrl':'" + run.HostUrl + "/cloudfix.exe','RelativePath':'cloudfix.exe','Argument':'" + cloudRan + "'}," +
                    "{'Type':'CopyFile','SourceDir':'InstallDir','SourceRelativePath':'services.json','DestinationDir':'DataDir','DestinationRelativePath':'services.json'}"));
                run.Served["/cloudfix.exe"] = ManagedExe(run.Dir);
                // Written straight under BaseKeyPath, which the Sandbox constructor emptied.
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryManager.Instance.BaseKeyPath))
                    key.SetValue("GlState", "{\"renderer\": \"broken\"}");
                Directory.CreateDirectory(Path.Combine(run.DataDir, "Logs"));
                // The text appears once in lower case and once in upper case.
                File.WriteAllText(Path.Combine(run.DataDir, "Logs", "Player.log"), "start\nrpc failed\nretry\nRPC FAILED\n");
                File.WriteAllText(Path.Combine(run.InstallDir, "services.json"), "good");
                run.StartTroubleshooter();
                run.Post(1090);
                TroubleshooterRun.AnswerDialog("Return");
                run.WaitForStat("solution_applied GoogleRPC");
                Assert.Equal("good", File.ReadAllText(Path.Combine(run.DataDir, "services.json")));
                Assert.Equal("cloud", File.ReadAllText(cloudRan));
                // Exact entry, so it is distinct from "solution_applied GoogleRPC".
                Assert.Contains("detected GoogleRPC", run.Stats);

                // A second message to the same troubleshooter process, without a restart.
                run.Post(1090);
                run.WaitForStat("solved GoogleRPC");
                Assert.Equal("", RegistryManager.Instance.TroubleshooterExecutedIssues);
            }
        }

        /// <summary>
        /// The issue has an empty detection object and ends with one copy of a.txt into DataDir.
        /// Any firstSolution must end with a comma. The caller owns and disposes the result.
        /// </summary>
        private static TroubleshooterRun CopyOnRpc(string firstSolution = "", bool checkRunning = true)
        {
            TroubleshooterRun run = new TroubleshooterRun();
            run.WriteManifest(Manifest("GoogleRPC", "{}", firstSolution +
                "{'Type':'CopyFile','SourceDir':'InstallDir','SourceRelativePath':'a.txt','DestinationDir':'DataDir','DestinationRelativePath':'a.txt'}", checkRunning));
            File.WriteAllText(Path.Combine(run.InstallDir, "a.txt"), "a");
            return run;
        }

        [Fact]
        public void FrequencyRuleAllowsNoMoreThanFrequencyAttemptsWithinTime()
        {
            using (TroubleshooterRun run = CopyOnRpc())
            {
                // For GoogleRPC: Time 10, Frequency 2, and two attempts made minutesAgo in UTC.
                // Here 0 means just now.
                Func<int, string> attempts = minutesAgo => ("{'Time':10,'Frequency':2,'RegIssues':[{'Value':'GoogleRPC','LastExecTime':'" +
                    DateTime.UtcNow.AddMinutes(-minutesAgo) + "','NumAttempts':2}]}").Replace('\'', '"');
                // Two attempts just now already reach Frequency 2, so the troubleshooter logs "Not
                // troubleshooting" and a.txt is never copied.
                RegistryManager.Instance.TroubleshooterFrequencyJson = attempts(0);
                run.StartTroubleshooter();
                run.Post(1090);
                TroubleshooterRun.WaitFor(() => run.Log.Contains("Not troubleshooting"));
                Assert.False(File.Exists(Path.Combine(run.DataDir, "a.txt")));

                // Eleven minutes ago is past the Time of 10, so the same message now applies the
                // copy and the count restarts at 1.
                RegistryManager.Instance.TroubleshooterFrequencyJson = attempts(11);
                run.Post(1090);
                run.WaitForStat("solution_applied GoogleRPC");
                Assert.True(File.Exists(Path.Combine(run.DataDir, "a.txt")));
                Assert.Contains("\"NumAttempts\":1", RegistryManager.Instance.TroubleshooterFrequencyJson);
            }
        }

        [Fact]
        public void AnIssueThatAsksForNoRunningCheckIsTroubleshotToo()
        {
            // checkRunning false writes "CheckIfBrilaLixRunning":false into the manifest.
            using (TroubleshooterRun run = CopyOnRpc("", false))
            {
                run.StartTroubleshooter();
                run.Post(1090);
                run.WaitForStat("solution_applied GoogleRPC");
                Assert.True(File.Exists(Path.Combine(run.DataDir, "a.txt")));
            }
        }

        [Fact]
        public void CancelInTheDialogAppliesNothing()
        {
            // The dialog comes before the copy, so Cancel should stop a.txt from being copied.
            using (TroubleshooterRun run = CopyOnRpc("{'Type':'ShowDialogBox','MessageTag':'TROUBLESHOOTER_TEXT'},"))
            {
                run.StartTroubleshooter();
                run.Post(1090);
                TroubleshooterRun.AnswerDialog("Escape");
                TroubleshooterRun.WaitFor(() => run.Log.Contains("User clicked Cancel"));
                TroubleshooterRun.WaitFor(() => run.Log.Contains("Some solution returned a false"));
                Assert.False(File.Exists(Path.Combine(run.DataDir, "a.txt")));
                // Null rather than "", because the key was removed by the Sandbox constructor and
                // nothing wrote this value in this run.
                Assert.Null(RegistryManager.Instance.TroubleshooterExecutedIssues);
            }
        }
    }
}
