/*
 * xUnit tests of network printing: each test starts a FakePrinter on a loopback port and sends one
 * functions_inorder batch through TestHost.Ask. It then checks both the host's answers and the
 * bytes or replies the printer saw. A batch's answers end with Finished, and queries or failures
 * add a JSON answer before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CyleNix.Tests
{
    public class NetPrintTests
    {
        private static string Open(FakePrinter printer)
        {
            return "{\"openport_net\":\"127.0.0.1," + printer.Port + "\"}";
        }

        [Fact]
        public void Every_printer_command_reaches_the_printer_in_order()
        {
            // downloadpcx reads files in the program's folder only
            var pcx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LOGO.PCX");
            File.WriteAllBytes(pcx, new byte[] { 10, 5, 1, 0, 255 });
            // This temp file lies outside the program folder, so its DOWNLOAD must not reach the
            // printer.
            var outside = Path.GetTempFileName();
            File.WriteAllText(outside, "not for the printer");
            using (var printer = new FakePrinter())
            {
                var answers = TestHost.Ask("{\"functions_inorder\":[" + Open(printer) + "," +
                    "{\"sendcommand\":\"DIRECTION 1\\r\\n\"},{\"sendcommand_crlf\":\"REFERENCE 0,0\"},{\"clearbuffer\":\"\"}," +
                    "{\"setup\":\"100,50,4,8,0,3,0\"},{\"setup\":\"60,40,2,10,1,2,1\"}," +
                    "{\"barcode\":\"10,10,\\\"128\\\",48,1,0,2,2,\\\"123\\\"\"},{\"printerfont\":\"10,80,\\\"3\\\",0,1,1,\\\"ABC\\\"\"}," +
                    "{\"printlabel\":\"1,1\"},{\"formfeed\":\"\"},{\"nobackfeed\":\"\"}," +
                    "{\"sendUint8Array\":\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes("HOME\r\n")) + "\"}," +
                    "{\"downloadpcx\":\"" + pcx + ",LOGO.PCX\"},{\"downloadpcx\":\"" + outside + ",OUT.PCX\"}," +
                    "{\"windowsfont\":\"5,6,24,0,0,0,Arial,Hi\"}," +
                    "{\"closeport\":\"\"}]}");

                Assert.Equal(new[] { "Finished" }, answers);
                // The setup fields map in order to SIZE, SPEED and DENSITY, then a sensor flag
                // that picks GAP (0) or BLINE (1) with the last two fields as its distances. So
                // 100,50,4,8,0,3,0 gives GAP 3 mm, 0 mm, and 60,40,2,10,1,2,1 gives BLINE 2 mm, 1
                // mm.
                var expected = Encoding.UTF8.GetBytes(
                    "DIRECTION 1\r\nREFERENCE 0,0\r\nCLS\r\n" +
                    "SIZE 100 mm, 50 mm\r\nSPEED 4\r\nDENSITY 8\r\nGAP 3 mm, 0 mm\r\n" +
                    "SIZE 60 mm, 40 mm\r\nSPEED 2\r\nDENSITY 10\r\nBLINE 2 mm, 1 mm\r\n" +
                    "BARCODE 10,10,\"128\",48,1,0,2,2,\"123\"\r\nTEXT 10,80,\"3\",0,1,1,\"ABC\"\r\n" +
                    "PRINT 1,1\r\nFORMFEED\r\nSET STRIPER OFF\r\nSET TEAR OFF\r\nHOME\r\n" +
                    "DOWNLOAD F, \"LOGO.PCX\",5,")
                    .Concat(new byte[] { 10, 5, 1, 0, 255, 13, 10 })
                    .Concat(windowsfont.windowsfont_data(5, 6, 24, 0, 0, 0, "Arial", "Hi")).ToArray();
                // Waits up to 50 × 100 ms for the printer to receive the full length before
                // comparing.
                for (var i = 0; i < 50 && printer.Received.Length < expected.Length; i++) Thread.Sleep(100);
                Assert.Equal(expected, printer.Received);
            }
        }

        [Theory]
        [InlineData("@@@@", "[\"Ready\"]")]
        [InlineData("@@@A", "[\"Out of Paper\"]")]
        [InlineData("@@B@", "[\"Over Heat\"]")]
        public void Printerstatus_names_the_status_bytes(string status, string names)
        {
            using (var printer = new FakePrinter())
            {
                // The fake printer answers ESC !S with four status bytes between STX and ETX, and
                // the host names them, for example @@@A as Out of Paper.
                printer.Answers["\x1b!S"] = new[] { "\x02" + status + "\x03" };
                var answers = TestHost.Ask("{\"functions_inorder\":[" + Open(printer) + ",{\"printerstatus\":\"\"},{\"closeport\":\"\"}]}");
                Assert.Equal(new[] { "{\"printerstatus\":" + names + "}", "Finished" }, answers);
            }
        }

        [Fact]
        public void Printername_and_printerserial_keep_an_answer_that_comes_in_two_pieces()
        {
            using (var printer = new FakePrinter())
            {
                // Each reply arrives in two writes, so the host must join them and drop the
                // trailing CRLF.
                printer.Answers["~!T\r\n"] = new[] { "TTP-", "244 Pro\r\n" };
                printer.Answers["OUT _SERIAL$\r\n"] = new[] { "SN12", "34\r\n" };
                var answers = TestHost.Ask("{\"functions_inorder\":[" + Open(printer) + ",{\"printername\":\"\"},{\"printerserial\":\"\"},{\"closeport\":\"\"}]}");
                Assert.Equal(new[] { "{\"printername\":\"TTP-244 Pro\"}", "{\"printerserial\":\"SN1234\"}", "Finished" }, answers);
            }
        }

        [Fact]
        public void Openport_net_to_a_port_where_nothing_listens_fails()
        {
            // Binding to port 0 yields a free port, and stopping the listener leaves nothing on
            // it, so the connection is refused.
            var unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            var port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            var answers = TestHost.Ask("{\"functions_inorder\":[{\"openport_net\":\"127.0.0.1," + port + "\"},{\"sendcommand\":\"CLS\"}]}");
            // The failure answer names the function that failed, and sendcommand adds no answer of
            // its own.
            Assert.Equal(new[] { "{\"Function_Failed\":\"openport_net\"}", "Finished" }, answers);
        }
    }
}
