using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using TorteBex.Data;
using TorteBex.Logging;

namespace TorteBex.SocketServer
{
    /// <summary>
    /// Carries the command that a client sent.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        public readonly Command Command;

        public CommandEventArgs(Command inCommand)
        {
            Command = inCommand;
        }
    }

    /// <summary>
    /// Names the client that is gone.
    /// </summary>
    public class ClientEventArgs : EventArgs
    {
        public readonly IPAddress IP;

        public ClientEventArgs(IPAddress inIP)
        {
            IP = inIP;
        }
    }

    /// <summary>
    /// The TCP server of the EmailDelegate. Each accepted client gets a HostCommandMgr, and each
    /// command it receives is raised as NewCommandReceived. The accept loop is the caller's.
    /// </summary>
    public class SocketServer
    {
        public delegate void CommandHandler(Command inCommand);

        public event CommandHandler NewCommandReceived;

        public Socket listenerSocket;

        /// <summary>
        /// Set when the shutdown command arrives; the accept loop ends on it.
        /// </summary>
        public bool ShutdownReceived;

        private ServerParams serverParams;

        public SocketServer(ServerParams inServerParams)
        {
            serverParams = inServerParams;
            listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        /// <summary>
        /// Binds the listener to the host's address and port and starts listening.
        /// </summary>
        public void Bind()
        {
            listenerSocket.Bind(new IPEndPoint(serverParams.ipAddress, serverParams.port));
            listenerSocket.Listen(10);
        }

        /// <summary>
        /// Serves an accepted client on a background thread of its own.
        /// </summary>
        public void CreateNewClientManager(Socket inClientSocket)
        {
            HostCommandMgr manager = new HostCommandMgr(inClientSocket);
            manager.CommandReceived += new CommandReceivedEventHandler(manager_CommandReceived);
            manager.Disconnected += new DisconnectedEventHandler(manager_Disconnected);

            Thread clientThread = new Thread(new ThreadStart(manager.Run));
            clientThread.IsBackground = true;
            clientThread.Start();
        }

        private void manager_CommandReceived(object sender, CommandEventArgs e)
        {
            CommandHandler handler = NewCommandReceived;
            if (handler != null)
            {
                handler(e.Command);
            }
        }

        private void manager_Disconnected(object sender, ClientEventArgs e)
        {
            Logger.Instance.WriteLine("Client disconnected: " + e.IP);
        }
    }

    /// <summary>
    /// Serves one client, one command a connection: the client sends the command's text (UTF-8)
    /// and shuts down its sending side; the answer is the results held for the monitoring server,
    /// and then the connection is closed.
    /// </summary>
    public class HostCommandMgr
    {
        public event CommandReceivedEventHandler CommandReceived;

        public event DisconnectedEventHandler Disconnected;

        private readonly Socket clientSocket;

        public HostCommandMgr(Socket inClientSocket)
        {
            clientSocket = inClientSocket;
        }

        public void Run()
        {
            IPAddress remoteIP = ((IPEndPoint)clientSocket.RemoteEndPoint).Address;

            try
            {
                using (NetworkStream stream = new NetworkStream(clientSocket, true))
                {
                    MemoryStream received = new MemoryStream();
                    stream.CopyTo(received);

                    Command command = new Command(((IPEndPoint)clientSocket.LocalEndPoint).Address, Encoding.UTF8.GetString(received.ToArray()));
                    command.SenderIP = remoteIP;
                    command.SenderName = remoteIP.ToString();

                    CommandReceivedEventHandler handler = CommandReceived;
                    if (handler != null)
                    {
                        handler(this, new CommandEventArgs(command));
                    }

                    byte[] answer = Encoding.UTF8.GetBytes(Results.SerializeResults());
                    stream.Write(answer, 0, answer.Length);
                    clientSocket.Shutdown(SocketShutdown.Both);
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);
                Logger.Instance.WriteLine("Error in " + sf.GetMethod().Name + "(" + sf.GetFileName() + " - Line#" + sf.GetFileLineNumber() + "): " + e.Message + "\r\n");
            }

            DisconnectedEventHandler disconnected = Disconnected;
            if (disconnected != null)
            {
                disconnected(this, new ClientEventArgs(remoteIP));
            }
        }
    }
}
