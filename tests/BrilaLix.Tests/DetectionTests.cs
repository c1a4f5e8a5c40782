/*
 * Tests for the troubleshooter's private detection methods. Each method is called by reflection on
 * an instance of the Troubleshooter form, looked up by name in the assembly that holds
 * TroubleshooterJson. Each test lays its files or registry values inside a TroubleshooterRun or
 * Sandbox scope that is disposed at its end. Every result is cast to bool, so a detection method
 * is expected to return one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Troubleshooter;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    /* The troubleshooter's detection rules, called on the real (hidden) form */
    public class DetectionTests
    {
        private static readonly Type sType = typeof(TroubleshooterJson).Assembly.GetType("BrilaLix.renviNo.Troubleshooter.Troubleshooter");
        /// <summary>
        /// xUnit builds a new test-class instance per test, so each test gets its own form; true
        /// lets a non-public constructor be used.
        /// </summary>
        private readonly object mForm = Activator.CreateInstance(sType, true);

        private bool Detect(string method, params object[] args)
        {
            // Only non-public instance methods are found; an exception thrown by the method
            // arrives wrapped in TargetInvocationException.
            return (bool)sType.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mForm, args);
        }

        [Fact]
        public void FileExistsHoldsWhenTheFileDisagreesWithShouldExistInTheNamedFolder()
        {
            using (TroubleshooterRun run = new TroubleshooterRun())
            {
                File.WriteAllText(Path.Combine(run.GMDir, "here.txt"), "");
                Func<string, string, bool, bool> fileExists = (dir, path, shouldExist) => Detect("DoFileExistsDetection",
                    new List<FileExist> { new FileExist { Dir = dir, RelativePath = path, ShouldExist = shouldExist } });
                // The rule holds when existence disagrees with ShouldExist. For example, here.txt
                // exists in the game manager folder, so ShouldExist false holds, while in DataDir
                // it is absent, so ShouldExist true holds.
                Assert.True(fileExists("GMInstallDir", "here.txt", false));
                Assert.False(fileExists("GMInstallDir", "here.txt", true));
                Assert.True(fileExists("DataDir", "here.txt", true));
                Assert.False(fileExists("InstallDir", "here.txt", false));
                // With Dir "Full", RelativePath is taken as the whole path.
                Assert.True(fileExists("Full", Path.Combine(run.GMDir, "here.txt"), false));
                Assert.False(fileExists("DataDir", null, true));
                // A null path gives false, but a null rule list gives true.
                Assert.True(Detect("DoFileExistsDetection", new object[] { null }));
            }
        }

        [Fact]
        public void RegValueComparesPlainAndJsonValuesUnderTheBaseKey()
        {
            using (new Sandbox())
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryManager.Instance.BaseKeyPath))
                {
                    key.SetValue("Engine", "raw");
                    key.SetValue("State", "{\"gl\": \"dx\", \"ok\": true}");
                }
                Func<RegValue, bool> regValue = reg => Detect("DoRegValueDetection", new List<RegValue> { reg });
                Assert.True(regValue(new RegValue { Name = "Engine", Value = "raw", ShouldExist = true, ShouldMatch = true }));
                Assert.False(regValue(new RegValue { Name = "Engine", Value = "raw", ShouldExist = true, ShouldMatch = false }));
                // With IsJson, the stored value is parsed as JSON and JsonName picks the member;
                // "DX" matches "dx", so the comparison ignores case.
                Assert.True(regValue(new RegValue { Name = "State", JsonName = "gl", Value = "DX", IsJson = true, ShouldExist = true, ShouldMatch = true }));
                // ok is true, which does not match "false", so ShouldMatch false holds.
                Assert.True(regValue(new RegValue { Name = "State", JsonName = "ok", Value = "false", IsJson = true, ShouldExist = true, ShouldMatch = false }));
                Assert.True(regValue(new RegValue { Name = "Missing", Value = "x", ShouldExist = false }));
                // Engine exists while ShouldExist is false, so the rule fails.
                Assert.False(regValue(new RegValue { Name = "Engine", Value = "x", ShouldExist = false }));
            }
        }

        [Fact]
        public void LogsAreReadOnFromTheLastLineReadAndCountedAgainstCount()
        {
            using (TroubleshooterRun run = new TroubleshooterRun())
            {
                string logs = Directory.CreateDirectory(Path.Combine(run.DataDir, "Logs")).FullName;
                File.WriteAllText(Path.Combine(logs, "Player.log"), "gl lost\nok\n");
                List<Log> rule = new List<Log> { new Log { Value = "gl lost", LogFile = "Player.log", RelativePath = "Logs", Count = 2 } };
                Assert.False(Detect("DoLogCatDetection", rule, "BlackScreen"));
                File.AppendAllText(Path.Combine(logs, "Player.log"), "gl lost\n");
                // Only the new third line is read: one more match is still short of 2.
                Assert.False(Detect("DoLogCatDetection", rule, "BlackScreen"));
                File.AppendAllText(Path.Combine(logs, "Player.log"), "GL LOST\ngl lost\n");
                Assert.True(Detect("DoLogCatDetection", rule, "BlackScreen"));
                Assert.Contains("\"LastReadLine\":5", RegistryManager.Instance.TroubleshooterLogsReadingJson);
            }
        }

        [Fact]
        public void LogcatIsReadFromTheDeviceThroughHdAdb()
        {
            using (TroubleshooterRun run = new TroubleshooterRun())
            {
                File.WriteAllText(Path.Combine(run.InstallDir, "device.log"), "I/gms: RPC failed\nI/gms: RPC failed\n");
                List<Log> rule = new List<Log> { new Log { Value = "rpc failed", LogFile = "Logcat", Count = 2 } };
                // The rule's "rpc failed" matches the written "RPC failed" lines only because case
                // is ignored; both lines count toward 2.
                Assert.True(Detect("DoLogCatDetection", rule, "GoogleRPC"));
            }
        }
    }
}
