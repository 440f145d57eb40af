/*
 * Runs the PeldaTor service in-process on a worker thread and calls its pause and continue
 * handlers through reflection. It checks that a queued sync reaches the database only after the
 * service continues. A second test runs the built executable under mono with --install and checks
 * how it exits.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Fennotor.Sync;
using Xunit;

namespace PeldaTor.Tests
{
    public class PeldaTorTests
    {
        [Fact]
        public void PausedServiceRunsNoQueuedSyncUntilItContinues()
        {
            PeldaTor svc = new PeldaTor();
            Thread worker = new Thread(svc.Run);
            worker.Start();
            // Polls the private Running field every 100 ms until the worker reports that it is
            // running.
            while (!(bool)typeof(PeldaTor).GetField("Running", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(svc))
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(500);
            // OnPause is non-public, so reflection calls it directly rather than through a service
            // controller.
            typeof(PeldaTor).GetMethod("OnPause", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(svc, null);
            UniClientConnectionDouble connection = new UniClientConnectionDouble();
            Queue<QueuedSync> queue = (Queue<QueuedSync>)typeof(PeldaTor).GetField("SyncQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(svc);
            lock (queue)
            {
                // Setting 1 makes the double return three registers, so a processed entry would
                // leave Execute calls behind.
                queue.Enqueue(new QueuedSync(new SyncSettingProvider(1, connection)));
            }
            Thread.Sleep(3000);
            // After three paused seconds, nothing may have been executed.
            Assert.Empty(connection.Executed);
            typeof(PeldaTor).GetMethod("OnContinue", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(svc, null);
            DateTime deadline = DateTime.Now.AddSeconds(20);
            // Waits at most 20 seconds for the first Execute after continuing.
            while (connection.Executed.Count == 0 && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            ((IFennotorSyncControl)svc).StopTheService();
            // The test expects StopTheService to let Run return; Join fails the test if the worker
            // is still alive after 20 seconds.
            Assert.True(worker.Join(20000));
            Assert.NotEmpty(connection.Executed);
        }

        [Fact]
        public void InstallTakesTheInstallerBranch()
        {
            // The path is quoted so that a base directory containing spaces stays one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeldaTor.exe") + "\" --install")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal("", process.StandardError.ReadToEnd());
                Assert.Equal(0, process.ExitCode);
                // The expected result is a clean exit with nothing on standard error and no
                // mention of mono-service in the output.
                Assert.DoesNotContain("mono-service", output);
            }
        }
    }
}
