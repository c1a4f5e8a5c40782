/*
 * Holds two tests. One runs HD-Troubleshooter.exe in a bare Sandbox, with no product process, and
 * checks that it exits with 0 within 60 s and logs why. The other checks that SerialWorkQueue runs
 * enqueued delegates one after another in enqueue order.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrilaLix.renviNo.Common;
using Xunit;

namespace BrilaLix.Tests
{
    public class TroubleshooterStartTests
    {
        [Fact]
        public void ExitsWithZeroAndLogsWhyWhenBrilaLixIsNotRunning()
        {
            using (Sandbox sandbox = new Sandbox())
            using (var proc = sandbox.Start("HD-Troubleshooter.exe"))
            {
                Assert.True(proc.WaitForExit(60000));
                Assert.Equal(0, proc.ExitCode);
                string log = File.ReadAllText(Path.Combine(sandbox.Temp, "Troubleshooter.log"));
                Assert.Contains("BrilaLix wasn't running, exiting Troubleshooter", log);
            }
        }

        [Fact]
        public void SerialWorkQueueRunsWorkInOrderOneAtATime()
        {
            SerialWorkQueue queue = new SerialWorkQueue();
            queue.Start();
            List<int> done = new List<int>();
            int running = 0, overlaps = 0;
            using (CountdownEvent finished = new CountdownEvent(5))
            {
                for (int i = 0; i < 5; i++)
                {
                    // Copying the loop variable gives each delegate its own value.
                    int n = i;
                    queue.Enqueue(delegate
                    {
                        // A count above 1 after the increment means another delegate was still
                        // running.
                        if (Interlocked.Increment(ref running) > 1)
                            overlaps++;
                        Thread.Sleep(20);
                        done.Add(n);
                        Interlocked.Decrement(ref running);
                        finished.Signal();
                    });
                }
                // The CountdownEvent is signalled once per delegate, so the wait ends after all
                // five have run, or fails after 10 s.
                Assert.True(finished.Wait(10000));
            }
            // An ordered comparison, so any reordering fails the test.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, done);
            Assert.Equal(0, overlaps);
        }
    }
}
