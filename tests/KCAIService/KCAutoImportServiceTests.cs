/*
 * Drives KCAutoImportService through a subclass that calls its protected OnStart and OnStop, and
 * learns what the service did only from Capture.log, where Capture.exe writes its arguments each
 * time it starts and each pipe message it gets. Each test deletes the log first, because Capture
 * appends to it and lines left from an earlier run would pass the checks.
 */
using System;
using System.IO;
using System.Threading;
using KCAIService;
using RENMETO.Util;
using Xunit;

namespace Tests.KCAIService
{
    public class KCAutoImportServiceTests
    {
        /// <summary>
        /// Calls OnStart and OnStop as the service host does.
        /// </summary>
        private class HostedService : KCAutoImportService
        {
            public void StartService()
            {
                this.OnStart(new string[0]);
            }

            public void StopService()
            {
                this.OnStop();
            }
        }

        private static readonly string logPath = Path.Combine(KcEnv.AppRootPath, "Capture.log");

        private static string WaitForLog(string line)
        {
            // Polls up to 100 times, 100 ms apart (about ten seconds), and stops early once the
            // file exists and holds the line; it returns the log either way, so a failed
            // Assert.Contains shows what was actually written.
            for (int i = 0; i < 100 && !(File.Exists(logPath) && File.ReadAllText(logPath).Contains(line)); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(logPath) ? File.ReadAllText(logPath) : "";
        }

        [Fact]
        public void StartLaunchesCaptureInAutoImportModeAndStopShutsItDown()
        {
            File.Delete(logPath);
            HostedService service = new HostedService();

            service.StartService();
            Assert.Contains("args: -AIService", WaitForLog("args: -AIService"));

            // Capture quitting by itself is launched again.
            string response;
            new KcNamedPipeClient("RENMETO_NP_ID", ".").SendMessage("shutdown", out response);
            // A shutdown message followed directly by a new args line shows that Capture exited
            // and the service started it again.
            string relaunched = "message: shutdown" + Environment.NewLine + "args: -AIService";
            Assert.Contains(relaunched, WaitForLog(relaunched));

            service.StopService();
            // After StopService, the relaunched Capture must also get shutdown, logged after the
            // relaunch.
            string stopped = relaunched + Environment.NewLine + "message: shutdown";
            Assert.Contains(stopped, WaitForLog(stopped));
        }

        [Fact]
        public void StartWithoutCaptureLaunchesNothing()
        {
            string capturePath = Path.Combine(KcEnv.AppRootPath, "Capture.exe");
            File.Delete(logPath);
            // Capture.exe is moved aside rather than deleted, so the finally block can restore it
            // for other tests; any start of Capture would write an args line, so no log after a
            // second means nothing was launched.
            File.Move(capturePath, capturePath + ".away");
            try
            {
                new HostedService().StartService();
                Thread.Sleep(1000);
                Assert.False(File.Exists(logPath));
            }
            finally
            {
                File.Move(capturePath + ".away", capturePath);
            }
        }
    }
}
