/*
 * xUnit tests that send JSON requests to the running host through TestHost.Ask and check its
 * answers and what reaches the printers. Each test makes its own printers/ and usb/ folders and
 * points STANDIN_HOST at them, so the WMI searches list the files placed there. Each USB printer
 * is a Python process listening on a Unix socket at its usb/ entry, and it writes what it receives
 * to a .bin file beside that entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyleNix.Tests
{
    // USB and driver printing through the Windows host stand-ins, in a host folder of the test's own.
    public class HostTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder name.
        /// </summary>
        private readonly string host = Path.Combine(Path.GetTempPath(), "cylenix-host-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> printers = new List<Process>();

        public HostTests()
        {
            Directory.CreateDirectory(Path.Combine(this.host, "printers"));
            Directory.CreateDirectory(Path.Combine(this.host, "usb"));
            Environment.SetEnvironmentVariable("STANDIN_HOST", this.host);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STANDIN_HOST", null);
            foreach (var printer in this.printers) printer.Kill();
        }

        // A USB printer: the printer stand-in listening at usb/<device id>.
        private string UsbPrinter(string id, string name, string status)
        {
            var path = Path.Combine(this.host, "usb", id);
            var start = new ProcessStartInfo("python3", string.Format("\"{0}\" --unix \"{1}\" --out \"{1}.bin\" --name \"{2}\" --status \"{3}\"",
                Path.Combine(TestHost.RepoRoot, "stubs", "printer.py"), path, name, status)) { UseShellExecute = false };
            this.printers.Add(Process.Start(start));
            // Waits up to 100 × 50 ms = 5 s for the socket file to appear; the path is returned
            // even if it never does.
            for (var i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
            return path;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void Usb_list_gives_each_printer_its_path_and_model_name()
        {
            var first = this.UsbPrinter("USB#VID_1203&PID_0230#A1", "TTP-244 Pro", "@@@@");
            var second = this.UsbPrinter("USB#VID_14AE&PID_0001#B2", "TDP-225", "@@@@");
            // A third usb/ entry is a plain file with no printer behind it, and the list must
            // leave it out.
            File.WriteAllText(Path.Combine(this.host, "usb", "USB#VID_046D&PID_C52B#K1"), "");

            var answers = TestHost.Ask("{\"usb_list\":\"\"}");

            Assert.Equal("Finished", answers[1]);
            // USBPath is the Base64 of the full usb/ path and USBName is the name the printer was
            // started with, so each pair reads like <Base64>=TTP-244 Pro.
            var list = JObject.Parse(answers[0])["usb_list"].Select(d => d["USBPath"] + "=" + d["USBName"]);
            Assert.Equal(new[] { Base64(first) + "=TTP-244 Pro", Base64(second) + "=TDP-225" }, list);
        }

        [Fact]
        public void Openport_usb_reaches_the_first_printer_or_the_one_named_by_its_path()
        {
            var first = this.UsbPrinter("USB#VID_1203&PID_0230#A1", "TTP-244 Pro", "@@@@");
            var second = this.UsbPrinter("USB#VID_1203&PID_0230#A2", "TTP-244 Pro", "@@@A");
            TestHost.Ask("{\"usb_list\":\"\"}");

            // An empty openport_usb reaches the first printer (status @@@@, answered Ready), and
            // the Base64 path reaches the second (@@@A, Out of Paper). Each .bin then ends with
            // its command followed by ESC !S, the status query.
            var answers = TestHost.Ask("{\"functions_inorder\":[{\"openport_usb\":\"\"},{\"sendcommand\":\"CLS\\r\\n\"},{\"printerstatus\":\"\"},{\"closeport\":\"\"}," +
                "{\"openport_usb\":\"" + Base64(second) + "\"},{\"sendcommand\":\"PRINT 2\\r\\n\"},{\"printerstatus\":\"\"},{\"closeport\":\"\"}]}");

            Assert.Equal(new[] { "{\"printerstatus\":[\"Ready\"]}", "{\"printerstatus\":[\"Out of Paper\"]}", "Finished" }, answers);
            Assert.EndsWith("CLS\r\n\x1b!S", File.ReadAllText(first + ".bin"));
            Assert.EndsWith("PRINT 2\r\n\x1b!S", File.ReadAllText(second + ".bin"));
        }

        [Fact]
        public void A_batch_closes_the_port_it_leaves_for_another_and_the_one_open_at_its_end()
        {
            this.UsbPrinter("USB#VID_1203&PID_0230#A1", "TTP-244 Pro", "@@@@");
            // each connection the printer stand-in holds is an open file of its process
            var connections = "/proc/" + this.printers[0].Id + "/fd";
            // Counts the printer process's open descriptors before any connection; the batch opens
            // the port twice without closeport, and within 50 × 100 ms the count must fall back to
            // this number.
            var idle = Directory.GetFileSystemEntries(connections).Length;

            var answers = TestHost.Ask("{\"functions_inorder\":[{\"openport_usb\":\"\"},{\"sendcommand\":\"CLS\\r\\n\"}," +
                "{\"openport_usb\":\"\"},{\"sendcommand\":\"PRINT 1\\r\\n\"}]}");

            Assert.Equal(new[] { "Finished" }, answers);
            for (var i = 0; i < 50 && Directory.GetFileSystemEntries(connections).Length > idle; i++) Thread.Sleep(100);
            Assert.Equal(idle, Directory.GetFileSystemEntries(connections).Length);
        }

        [Fact]
        public void A_listed_driver_printer_takes_the_commands_and_an_unlisted_one_nothing()
        {
            var label = Path.Combine(this.host, "printers", "Office Label");
            File.WriteAllText(label, "");
            File.WriteAllText(Path.Combine(this.host, "printers", "Warehouse"), "");

            // Driver names come from the printers/ file names, in ordinal order.
            Assert.Equal(new[] { "{\"driver_list\":[{\"DriverName\":\"Office Label\"},{\"DriverName\":\"Warehouse\"}]}", "Finished" },
                TestHost.Ask("{\"driver_list\":\"\"}"));
            var answers = TestHost.Ask("{\"functions_inorder\":[{\"openport_driver\":\"Office Label\"},{\"sendcommand\":\"PRINT 1\\r\\n\"},{\"printerstatus\":\"\"},{\"closeport\":\"\"}," +
                "{\"openport_driver\":\"Garage\"},{\"sendcommand\":\"PRINT 9\\r\\n\"},{\"closeport\":\"\"}]}");

            // printerstatus on a driver port gives the only answer besides Finished, and the
            // Office Label file then holds exactly the one command written to it.
            Assert.Equal(new[] { "{\"Function_Failed\":\"driver interface does not support the printerstatus function\"}", "Finished" }, answers);
            Assert.Equal("PRINT 1\r\n", File.ReadAllText(label));
        }
    }
}
