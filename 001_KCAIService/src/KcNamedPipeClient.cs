using System.IO;
using System.IO.Pipes;

namespace RENMETO.Util
{
    /// <summary>
    /// Sends one message over a named pipe and reads one response, each a line of text.
    /// </summary>
    public class KcNamedPipeClient
    {
        private readonly string pipeName;
        private readonly string serverName;

        /// <summary>
        /// serverName "." is this machine.
        /// </summary>
        public KcNamedPipeClient(string pipeName, string serverName)
        {
            this.pipeName = pipeName;
            this.serverName = serverName;
        }

        /// <summary>
        /// Connects, waiting at most 5000 ms for the server, sends the message and reads the
        /// response. Errors reach the caller.
        /// </summary>
        public void SendMessage(string message, out string response)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(this.serverName, this.pipeName, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                StreamWriter writer = new StreamWriter(pipe);
                writer.WriteLine(message);
                writer.Flush();
                response = new StreamReader(pipe).ReadLine();
            }
        }
    }
}
