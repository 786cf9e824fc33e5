// Stand-in for the capture application Capture.exe, which cannot be had here. Started with
// -AIService it serves the named pipe RENMETO_NP_ID: it answers each message with "OK <message>"
// and exits after "shutdown". It appends its arguments and each message it gets to Capture.log
// beside it, so that a run can be checked.
using System;
using System.IO;
using System.IO.Pipes;

namespace Capture
{
    internal static class Program
    {
        static readonly string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Capture.log");

        static int Main(string[] args)
        {
            File.AppendAllText(logPath, "args: " + string.Join(" ", args) + Environment.NewLine);
            if (Array.IndexOf(args, "-AIService") < 0)
            {
                return 1;
            }

            string message = null;
            while (message != "shutdown")
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream("RENMETO_NP_ID", PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    StreamReader reader = new StreamReader(pipe);
                    message = reader.ReadLine();
                    File.AppendAllText(logPath, "message: " + message + Environment.NewLine);
                    StreamWriter writer = new StreamWriter(pipe);
                    writer.WriteLine("OK " + message);
                    writer.Flush();
                    // Waits for the client to close its end, so the answer is read before the pipe goes.
                    reader.ReadLine();
                }
            }
            return 0;
        }
    }
}
