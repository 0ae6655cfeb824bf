/*
 * Declares the handler signatures for a received command, a sent command, a failed send and a
 * disconnection, and a struct pairing a server's IP address with its port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TorteBex.Logging;


namespace TorteBex.SocketServer
{
    /// <summary>
    /// Only this and the disconnect handler carry a typed payload; the send handlers take plain
    /// EventArgs.
    /// </summary>
    public delegate void CommandReceivedEventHandler(object sender, CommandEventArgs e);

    public delegate void CommandSendingFailedEventHandler(object sender, EventArgs e);

    public delegate void CommandSentEventHandler(object sender, EventArgs e);

    public delegate void DisconnectedEventHandler(object sender, ClientEventArgs e);

    public struct ServerParams
    {
        public IPAddress ipAddress;
        public int port;
    }
}
