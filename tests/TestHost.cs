using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

// One Form1 listens on a port for the whole run, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleNix.Tests
{
    static class TestHost
    {
        /// <summary>
        /// Created on first access to Form and then reused for the rest of the run.
        /// </summary>
        private static Form1 form;

        // The program's window and server, started once in the fresh registry (port 8888).
        public static Form1 Form
        {
            get { return form ?? (form = new Form1()); }
        }

        public static string RepoRoot
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "CyleNix.csproj"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        // Sends one message to the server as a web page does and collects the answers up to "Finished".
        public static List<string> Ask(string message, int port = 8888)
        {
            // Reading Form starts the program's server before connecting. For any other port, the
            // caller must already have a server listening.
            if (port == 8888) Assert.NotNull(Form);
            var answers = new List<string>();
            // One 60-second token covers the connect, the send, every receive and the close, so a
            // server that never sends "Finished" makes a wait throw instead of hanging.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            using (var client = new ClientWebSocket())
            {
                client.ConnectAsync(new Uri("ws://127.0.0.1:" + port), timeout.Token).Wait();
                client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, timeout.Token).Wait();
                var buffer = new byte[65536];
                // The "Finished" reply stays in the returned list, as the tests' expected arrays
                // show.
                while (answers.Count == 0 || answers[answers.Count - 1] != "Finished")
                {
                    var text = new MemoryStream();
                    WebSocketReceiveResult result;
                    // A reply larger than the buffer arrives over several receives. For example,
                    // 100000 bytes come as 65536 and then 34464, both appended before
                    // EndOfMessage.
                    do
                    {
                        result = client.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token).Result;
                        text.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // Decoding only after the pieces are joined keeps a UTF-8 character that is
                    // split across receives intact.
                    answers.Add(Encoding.UTF8.GetString(text.ToArray()));
                }
                client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token).Wait();
            }
            return answers;
        }
    }

    // A network printer of the test's own: records what it receives and answers the queries,
    // each answer in the pieces given, 150 ms apart.
    class FakePrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly MemoryStream received = new MemoryStream();
        /// <summary>
        /// Each key is matched as a suffix of everything received so far, and its pieces are
        /// written in order. Fill it before the program sends, because Serve reads it on its own
        /// thread.
        /// </summary>
        public readonly Dictionary<string, string[]> Answers = new Dictionary<string, string[]>();

        public FakePrinter()
        {
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        public byte[] Received
        {
            get { lock (this.received) return this.received.ToArray(); }
        }

        /// <summary>
        /// Handles one connection at a time and accepts the next when the peer closes. The received
        /// history is never cleared, so it spans connections.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = this.listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var buffer = new byte[65536];
                        int count;
                        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            lock (this.received) this.received.Write(buffer, 0, count);
                            // ISO-8859-1 maps each byte to one char, so keys compare byte for
                            // byte. Decoding the whole history lets a query split across reads
                            // still match once its last byte arrives.
                            var all = Encoding.GetEncoding("ISO-8859-1").GetString(this.Received);
                            foreach (var query in this.Answers)
                            {
                                if (!all.EndsWith(query.Key)) continue;
                                for (var i = 0; i < query.Value.Length; i++)
                                {
                                    // For example, with Answers["Q"] = {"a","b"}, receiving "...Q"
                                    // writes "a", sleeps 150 ms, then writes "b". Every key that
                                    // matches replies.
                                    if (i > 0) Thread.Sleep(150);
                                    var piece = Encoding.GetEncoding("ISO-8859-1").GetBytes(query.Value[i]);
                                    stream.Write(piece, 0, piece.Length);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // the listener was stopped, or the program dropped the connection
            }
        }

        public void Dispose()
        {
            // Stopping makes the pending AcceptTcpClient throw, which ends Serve through its
            // catch.
            this.listener.Stop();
        }
    }
}
