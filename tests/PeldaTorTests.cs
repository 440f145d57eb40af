using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Fennotor.Sync;
using Xunit;

namespace PeldaTor.Tests
{
    public class PeldaTorTests
    {
        [Fact]
        public void RunEndsAfterStopTheService()
        {
            PeldaTor svc = new PeldaTor();
            Thread worker = new Thread(svc.Run);
            worker.Start();
            DateTime deadline = DateTime.Now.AddSeconds(20);
            do
            {
                ((IFennotorSyncControl)svc).StopTheService();
            }
            while (!worker.Join(500) && DateTime.Now < deadline);
            Assert.False(worker.IsAlive);
        }

        [Fact]
        public void InstallTakesTheInstallerBranch()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeldaTor.exe") + "\" --install")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal("", process.StandardError.ReadToEnd());
                Assert.Equal(0, process.ExitCode);
                Assert.DoesNotContain("mono-service", output);
            }
        }
    }
}
