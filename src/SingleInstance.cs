using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace DE
{
    /// <summary>
    /// Keeps the program to one running copy: a later start hands its arguments to the first
    /// through a named pipe and ends.
    /// </summary>
    public class SingleInstance
    {
        private const string NAME = "DE.SingleInstance";

        public delegate void ArgEvent(object sender, ArgumentsReceivedEventArgs e);
        public event ArgEvent ArgumentsReceived;

        /// <summary>
        /// Held for the life of the process; the first copy owns it.
        /// </summary>
        private readonly Mutex _mutex;

        public bool IsFirstInstance { get; private set; }

        public SingleInstance()
        {
            bool createdNew;
            _mutex = new Mutex(true, NAME, out createdNew);
            IsFirstInstance = createdNew;
        }

        /// <summary>
        /// Serves the pipe on a background thread; each connection's lines are one start's
        /// arguments.
        /// </summary>
        public void ListenForArgumentsFromSuccessiveInstances()
        {
            Thread listener = new Thread(() =>
            {
                while (true)
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream(NAME, PipeDirection.In))
                    {
                        server.WaitForConnection();
                        string[] args = new StreamReader(server).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        if (ArgumentsReceived != null) ArgumentsReceived(this, new ArgumentsReceivedEventArgs(args));
                    }
                }
            });
            listener.IsBackground = true;
            listener.Start();
        }

        public void PassArgumentsToFirstInstance(string[] args)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", NAME, PipeDirection.Out))
            {
                client.Connect(5000);
                StreamWriter writer = new StreamWriter(client);
                writer.Write(string.Join("\n", args));
                writer.Flush();
            }
        }
    }
}
