using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.IO;
using RENMETO.Util;
using System;

namespace KCAIService
{
    static class KCAutoImportServiceThread
    {
        private static readonly string eventLogSourceName = "KCAutoImportService";

        static Thread workingThread = null;
        static ManualResetEvent stopEvent = new ManualResetEvent(false);

        public static bool StartAIMode(string strCommandLine)
        {
            // Cleared first so a stop signal left from an earlier run cannot end the new loop at
            // once.
            stopEvent.Reset();
            workingThread = new Thread(new ParameterizedThreadStart(ThreadProc));
            // A background thread cannot keep the service process alive once the service stops.
            workingThread.IsBackground = true;
            workingThread.Start(strCommandLine);
            return true;
        }

        public static bool StopAI()
        {
            // Set before the shutdown request so the loop exits instead of relaunching the closing
            // application.
            stopEvent.Set();
            ShutdownCapturePro();
            // Waits at most 10000 ms; if the thread is still running, the field keeps its
            // reference.
            if (workingThread != null && workingThread.Join(10000))
            {
                workingThread = null;
            }
            return true;
        }

        /// <summary>
        /// Thread Procedure
        /// </summary>
        public static void ThreadProc(object data)
        {
            // Get Command Line
            string commandLine = data as string;
            // The application this thread started, watched through its own handle as well, since
            // a search by name may not find it.
            Process capture = null;

            try
            {
                // The check repeats each second, so an application that has exited is started
                // again; a stop signal returns true and ends the loop.
                do
                {
                    if ((capture == null || capture.HasExited) && !FindProcess(commandLine))
                    {
                        // Start Capture Pro
                        capture = Process.Start(commandLine, "-AIService");
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
                while (!stopEvent.WaitOne(1000));
                stopEvent.Reset();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Find a process whose path is "processFullPathName"
        /// </summary>
        private static bool FindProcess(string processFullPathName)
        {
            try
            {
                // Filters by file name, then compares full module paths case-insensitively, so a
                // same-named program elsewhere is not counted.
                return
                    Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processFullPathName))
                           .FirstOrDefault
                           (item => item.MainModule != null &&
                                    string.Compare(item.MainModule.FileName, processFullPathName, true) == 0) !=
                    null;
            }
            catch (Exception)
            {
                // An exception from any process, such as reading MainModule, makes the whole
                // search report not found.
                return false;
            }
        }

        /// <summary>
        /// Requests Capture Pro to shut down.
        /// </summary>
        static void ShutdownCapturePro()
        {
            try
            {
                // "." targets the local machine; the pipe name must match the one the application
                // listens on.
                KcNamedPipeClient pipeClient = new KcNamedPipeClient("RENMETO_NP_ID", ".");
                string pipeResponse = null;
                // The response is ignored and failures are swallowed, so StopAI always goes on to
                // the join.
                pipeClient.SendMessage("shutdown", out pipeResponse);
            }
            catch (Exception)
            {
            }
        }
    }
}
