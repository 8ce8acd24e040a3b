// Stand-in for the Fleck WebSocket server library: one client connection (see WebSocketServer.cs).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        /// <summary>
        /// Send returns nothing here and blocks until the frame is written, unlike Fleck, whose
        /// Send returns a Task.
        /// </summary>
        void Send(string message);
        WebSocketConnectionInfo ConnectionInfo { get; }
    }

    public class WebSocketConnectionInfo
    {
        public string ClientIpAddress { get; set; }
        public int ClientPort { get; set; }
    }

    public class WebSocketConnection : IWebSocketConnection
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpClient client;
        private readonly Action<WebSocketConnection> closed;
        private readonly object sendLock = new object();
        private WebSocket socket;

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public WebSocketConnectionInfo ConnectionInfo { get; private set; }

        public WebSocketConnection(TcpClient client, Action<WebSocketConnection> closed)
        {
            this.client = client;
            this.closed = closed;
            IPEndPoint remote = (IPEndPoint)client.Client.RemoteEndPoint;
            this.ConnectionInfo = new WebSocketConnectionInfo { ClientIpAddress = remote.Address.ToString(), ClientPort = remote.Port };
            this.OnOpen = () => { };
            this.OnClose = () => { };
            this.OnMessage = message => { };
        }

        public void StartReceiving()
        {
            Thread receive = new Thread(this.ReceiveLoop);
            receive.IsBackground = true;
            receive.Start();
        }

        private void ReceiveLoop()
        {
            NetworkStream stream = this.client.GetStream();
            try
            {
                if (!this.Handshake(stream)) return;
                this.socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                this.OnOpen();
                byte[] buffer = new byte[4096];
                MemoryStream message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = this.socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        this.socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    // Binary messages are read and then dropped here, unlike Fleck, which hands
                    // them to an OnBinary handler.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        this.OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                    }
                    message.SetLength(0);
                }
            }
            catch (Exception ex)
            {
                FleckLog.Debug("Connection dropped", ex);
            }
            finally
            {
                this.client.Close();
                this.closed(this);
                if (this.socket != null) this.OnClose();
            }
        }

        // Reads the HTTP upgrade request and answers it; false where it is no WebSocket upgrade.
        private bool Handshake(NetworkStream stream)
        {
            StringBuilder request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0 || request.Length > 8192) return false;
                request.Append((char)b);
            }
            // Only a handshake that carries Sec-WebSocket-Key is answered, and no subprotocol is
            // negotiated, unlike Fleck, which also speaks the older draft handshake and negotiates
            // subprotocols.
            Match key = Regex.Match(request.ToString(), @"^Sec-WebSocket-Key:\s*(\S+)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!key.Success) return false;
            string accept;
            using (SHA1 sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + AcceptGuid)));
            }
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            return true;
        }

        public void Send(string message)
        {
            lock (this.sendLock)
            {
                if (this.socket == null || this.socket.State != WebSocketState.Open)
                {
                    FleckLog.Warn("Send skipped", new ConnectionNotAvailableException("The connection is not open."));
                    return;
                }
                byte[] data = Encoding.UTF8.GetBytes(message);
                this.socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        public void Close()
        {
            if (this.socket != null) this.socket.Abort();
            this.client.Close();
        }
    }
}
