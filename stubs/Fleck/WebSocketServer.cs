// Stand-in for the Fleck WebSocket server library, which NuGet does not serve here: only the
// members that Form1 calls. It listens with a TcpListener, answers the HTTP upgrade and hands
// the framing to System.Net.WebSockets.WebSocketProtocol.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public class WebSocketServer : IDisposable
    {
        private readonly IPAddress address;
        private readonly int port;
        private readonly List<WebSocketConnection> connections = new List<WebSocketConnection>();
        private TcpListener listener;
        private Action<IWebSocketConnection> config;
        private bool disposed;

        public bool RestartAfterListenError { get; set; }

        // supportDualStack is taken for the caller's sake; the location names one IPv4 address.
        public WebSocketServer(string location, bool supportDualStack)
        {
            // The scheme is not read, so a wss location is served as plain TCP, unlike Fleck,
            // which serves wss over TLS.
            Uri uri = new Uri(location);
            this.address = IPAddress.Parse(uri.Host);
            this.port = uri.Port;
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            this.config = config;
            this.listener = new TcpListener(this.address, this.port);
            this.listener.Start();
            FleckLog.Info(string.Format("Server started at {0}:{1}", this.address, this.port));
            Thread accept = new Thread(this.AcceptLoop);
            accept.IsBackground = true;
            accept.Start(this.listener);
        }

        private void AcceptLoop(object state)
        {
            TcpListener current = (TcpListener)state;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = current.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    if (this.disposed || ex is ThreadAbortException) return;
                    FleckLog.Error("Listener socket is closed", ex);
                    if (this.RestartAfterListenError)
                    {
                        FleckLog.Info("Listener socket restarting");
                        current.Stop();
                        this.Start(this.config);
                    }
                    return;
                }
                WebSocketConnection connection = new WebSocketConnection(client, this.Remove);
                lock (this.connections) this.connections.Add(connection);
                this.config(connection);
                connection.StartReceiving();
            }
        }

        private void Remove(WebSocketConnection connection)
        {
            lock (this.connections) this.connections.Remove(connection);
        }

        public void Dispose()
        {
            this.disposed = true;
            this.listener.Stop();
            WebSocketConnection[] open;
            lock (this.connections) open = this.connections.ToArray();
            foreach (WebSocketConnection connection in open)
            {
                connection.Close();
            }
        }
    }
}
