/*
 * Runs a local WebSocket print server that lives in the system tray and drives label printers on
 * behalf of local clients. The constructor reads the listening port from the registry, builds the
 * tray menu and starts a Fleck server on the loopback address. Each incoming text message is
 * queued and handled one at a time by parse_json. Simple keys return the USB device list, the
 * driver list or the version. A "functions_inorder" batch opens one USB, network or driver
 * connection, sends printer commands through it in order, reports per-step failures, and closes
 * the connection in a finally block. The open commands accept only USB paths and driver names
 * recorded by an earlier listing request, so clients must list devices first.
 */
namespace CyleNix
{
    using Fleck;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using CyleNix.Connection;
    using CyleNix.Properties;

    /// <summary>
    /// Main form: owns the WebSocket server, the job queue and the tray icon, and holds the device
    /// lists that later open commands are checked against.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Maps each USB device path to its printer name; rebuilt by get_usblist and used by
        /// openport_usb to reject any path not in the last listing.
        /// </summary>
        private SortedList usb_paths = new SortedList();
        /// <summary>
        /// Driver names from the last get_driverlist call; openport_driver opens a driver only if
        /// its name is in this list.
        /// </summary>
        private List<string> driver_names = new List<string>();
        /// <summary>
        /// Set until the form is minimized for the first time, so the "Start" balloon tip is shown
        /// once per run.
        /// </summary>
        private bool IsStart = true;
        /// <summary>
        /// Default listening port, used when the registry holds no value or holds a value that is
        /// not a positive integer.
        /// </summary>
        private string NetPort = "8888";
        private Registry reg = new Registry();
        /// <summary>
        /// Pending messages, each a SortedList holding the sending socket under "socket" and the
        /// raw text under "message".
        /// </summary>
        private Queue job_queue = new Queue();
        private MenuItem menuItem_about;
        private MenuItem menuItem_autostart;
        private MenuItem menuItem_exit;
        private MenuItem menuItem_port;
        private NotifyIcon notifyIcon1;
        private WebSocketServer server;
        /// <summary>
        /// Reported to clients by the "about" key and shown in the About dialog.
        /// </summary>
        private static string Version = "1.0.0.8";
        /// <summary>
        /// True while PeekQueue is draining job_queue; OnMessage starts a drain only when this is
        /// false.
        /// </summary>
        private bool IsExecuting;
        private IContainer components;
        private Button button1;
        private Button button2;
        private ContextMenu contextMenu1;

        /// <summary>
        /// Order matters: CheckPort must run before server_start so the server binds the stored
        /// port rather than the default.
        /// </summary>
        public Form1()
        {
            this.InitializeComponent();
            this.CheckPort();
            this.InitNotifyIcon();
            this.server_start();
        }

        /// <summary>
        /// Replaces NetPort with the stored registry port only when the value exists and parses as
        /// a positive integer without a decimal point; otherwise NetPort keeps its current value.
        /// </summary>
        public void CheckPort()
        {
            if (this.reg.find_registry(Registry._reg_Port))
            {
                string port = this.reg.get_registry(Registry._reg_Port);
                if (Parser.IsPositiveIntegerWithoutDot(port))
                {
                    this.NetPort = port;
                }
            }
        }

        /// <summary>
        /// Builds the four-item tray context menu (port, autostart, about, exit) and the tray icon.
        /// The icon stays invisible until the form is minimized.
        /// </summary>
        public void InitNotifyIcon()
        {
            this.menuItem_port = new MenuItem();
            this.menuItem_port.Index = 0;
            this.menuItem_port.Text = "修改端口号";
            this.menuItem_port.Click += new EventHandler(this.menuItem_port_Click);
            this.menuItem_autostart = new MenuItem();
            this.menuItem_autostart.Index = 1;
            this.menuItem_autostart.Text = "开机时自动执行";
            this.menuItem_autostart.Click += new EventHandler(this.menuItem_autostart_Click);
            this.menuItem_about = new MenuItem();
            this.menuItem_about.Index = 2;
            this.menuItem_about.Text = "关于";
            this.menuItem_about.Click += new EventHandler(this.menuItem_about_Click);
            this.menuItem_exit = new MenuItem();
            this.menuItem_exit.Index = 3;
            this.menuItem_exit.Text = "关闭";
            this.menuItem_exit.Click += new EventHandler(this.menuItem_exit_Click);
            this.contextMenu1 = new ContextMenu();
            this.contextMenu1.MenuItems.AddRange(new MenuItem[]
            {
                this.menuItem_port,
                this.menuItem_autostart,
                this.menuItem_about,
                this.menuItem_exit
            });
            // Creates the container that Dispose later releases; InitializeComponent does not
            // create it, so this is the only place it is set.
            this.components = new System.ComponentModel.Container();
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.components.Add(this.notifyIcon1); // Mono 的 NotifyIcon(IContainer) 不會自行加入, 關閉時才會 Dispose
            this.notifyIcon1.Icon = Resources.solvofen;
            this.notifyIcon1.ContextMenu = this.contextMenu1;
        }

        /// <summary>
        /// Starts or restarts the WebSocket server on NetPort, first disposing any running instance
        /// so the port change made from the tray menu takes effect.
        /// </summary>
        public void server_start()
        {
            if (this.server != null)
            {
                this.server.Dispose();
                this.server = null;
            }

            this.server = new WebSocketServer(string.Format("ws://127.0.0.1:{0}", this.NetPort), false);
            // Fleck option that makes the server try listening again after a listen error instead
            // of staying stopped.
            this.server.RestartAfterListenError = true;
            this.server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    var address_port = socket.ConnectionInfo.ClientIpAddress + ":" +
                                       socket.ConnectionInfo.ClientPort.ToString();
                    Console.WriteLine("OnOpen");
                };
                socket.OnClose = () =>
                {
                    var address_port = socket.ConnectionInfo.ClientIpAddress + ":" +
                                       socket.ConnectionInfo.ClientPort.ToString();
                    Console.WriteLine("OnClose");
                };
                // Messages are not handled here directly. They are queued so that one message's
                // whole batch, including its open port, finishes before the next message starts.
                socket.OnMessage = message =>
                {
                    Console.WriteLine("OnMessage: " + message);
                    // The socket travels with its message so that replies go back to the client
                    // that sent that job.
                    var map = new SortedList();
                    map.Add("socket", socket);
                    map.Add("message", message);
                    this.job_queue.Enqueue(map);
                    // Only the first message to arrive while the queue is idle starts a drain;
                    // messages arriving during the drain are picked up by the running PeekQueue.
                    if (!this.IsExecuting)
                    {
                        this.IsExecuting = true;
                        this.PeekQueue();
                    }
                };
            });
        }

        /// <summary>
        /// Takes one job, runs parse_json on it, then calls itself again while more jobs are
        /// queued; IsExecuting is cleared only when the queue is empty. Precondition: the queue
        /// holds at least one item, which OnMessage guarantees by enqueueing first.
        /// </summary>
        private void PeekQueue()
        {
            var map = (SortedList) this.job_queue.Dequeue();
            this.parse_json((IWebSocketConnection) map["socket"], (string) map["message"]);
            // Jobs enqueued while parse_json was running are seen here, so they are processed in
            // arrival order without a new drain being started.
            if (this.job_queue.Count > 0)
            {
                this.PeekQueue();
            }
            else
            {
                this.IsExecuting = false;
            }
        }

        /// <summary>
        /// Handles one client message and returns "success", or "fail" if any exception escapes.
        /// Only the first matching top-level key among usb_list, driver_list, about and
        /// functions_inorder is acted on. For example
        /// {"functions_inorder":[{"openport_usb":""},{"printlabel":"1,1"}]} opens the first USB
        /// printer, sends "PRINT 1,1\r\n" and then "Finished".
        /// </summary>
        public string parse_json(IWebSocketConnection socket, string raw_data)
        {
            var ret = "fail";
            // The single printer connection for this batch; each open command replaces it, and the
            // finally block closes it if it is still connected.
            IO_Interface intf = null;
            try
            {
                // Throws on text that is not a JSON object; the exception goes to the catch block,
                // so no "Finished" is sent for that message.
                var data = JObject.Parse(raw_data);
                if (data.Type == JTokenType.Object)
                {
                    if (data.ContainsKey("usb_list"))
                    {
                        var msg = get_usblist();
                        socket.Send(msg);
                    }
                    else if (data.ContainsKey("driver_list"))
                    {
                        var msg = get_driverlist();
                        socket.Send(msg);
                    }
                    else if (data.ContainsKey("about"))
                    {
                        socket.Send("{\"about\":\"" + Version + "\"}");
                    }
                    else if (data.ContainsKey("functions_inorder"))
                    {
                        // Each entry must be a non-empty object; its first property name selects
                        // the command and its value is the argument. Other properties in the same
                        // entry are ignored.
                        foreach (var inorder in data["functions_inorder"].AsJEnumerable())
                        {
                            if (inorder.Type == JTokenType.Object && ((JObject) inorder).Count > 0 &&
                                ((JObject) inorder).First.Type == JTokenType.Property)
                            {
                                // Inside this switch, "continue" moves on to the next batch entry,
                                // and so does "break", because the switch is the last statement in
                                // the loop body. Both the success paths and the silent skips use
                                // continue.
                                var function_name = ((JProperty) (inorder.First)).Name;
                                switch (function_name)
                                {
                                    // Closes and drops any current connection before opening a new
                                    // one, so at most one connection exists per batch.
                                    case "openport_usb":
                                    {
                                        if (intf != null && intf.IsConnect) intf.ClosePort();
                                        if (intf != null) intf = null;
                                        // An empty argument means "use the first supported USB
                                        // device found"; a failure to find or open one is reported
                                        // as Function_Failed.
                                        if (((JProperty) (inorder.First)).Value.ToString().Equals(""))
                                        {
                                            var get_firstusb = this.get_firstusb();
                                            if (get_firstusb.Equals(""))
                                            {
                                                socket.Send("{\"Function_Failed\":\"openport_usb\"}");
                                                continue;
                                            }
                                            intf = new USB(get_firstusb);
                                            if (!intf.OpenPort())
                                            {
                                                socket.Send("{\"Function_Failed\":\"openport_usb\"}");
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            // A non-empty argument is the Base64 of the UTF-8
                                            // device path, the same encoding get_usblist uses for
                                            // USBPath. A string that is not valid Base64 throws
                                            // and ends the whole batch in the catch block.
                                            var text = Encoding.UTF8.GetString(
                                                Convert.FromBase64String(
                                                    ((JProperty) (inorder.First)).Value.ToString()));
                                            // A path not present in the last usb_list result is
                                            // skipped with no reply, so clients must request
                                            // usb_list in an earlier message before naming a
                                            // device.
                                            if (!this.usb_paths.ContainsKey(text))
                                            {
                                                continue;
                                            }
                                            intf = new USB(text);
                                            if (!intf.OpenPort())
                                            {
                                                socket.Send("{\"Function_Failed\":\"openport_usb\"}");
                                                continue;
                                            }
                                        }
                                    }
                                        break;
                                    // The argument must be "ip,port": exactly two comma-separated
                                    // parts, a valid IP and a positive integer. Anything else is
                                    // skipped without a reply, and the old connection has already
                                    // been dropped.
                                    case "openport_net":
                                    {
                                        if (intf != null && intf.IsConnect) intf.ClosePort();
                                        if (intf != null) intf = null;
                                        var str_ip_port = ((JProperty) (inorder.First)).Value.ToString().Split(',');
                                        if (str_ip_port.Length != 2 || !Parser.IsIP(str_ip_port[0]) ||
                                            !Parser.IsPositiveIntegerWithoutDot(str_ip_port[1]))
                                        {
                                            continue;
                                        }
                                        intf = new NET(str_ip_port[0], Convert.ToInt32(str_ip_port[1]));
                                        if (!intf.OpenPort())
                                        {
                                            socket.Send("{\"Function_Failed\":\"openport_net\"}");
                                            continue;
                                        }
                                    }
                                        break;
                                    // Opens a printer through its driver name; the name must
                                    // appear in the list from the last driver_list request.
                                    case "openport_driver":
                                    {
                                        if (intf != null && intf.IsConnect) intf.ClosePort();
                                        if (intf != null) intf = null;
                                        var text2 = ((JProperty) (inorder.First)).Value.ToString();
                                        // Each backslash is doubled before the lookup, so an entry
                                        // matches only if it is stored with doubled backslashes.
                                        // driver_list writes names into JSON unescaped, so a
                                        // client that parses that reply sees each stored double
                                        // backslash as one, and doubling here turns the echoed
                                        // name back into the stored form.
                                        if (!this.driver_names.Contains(text2.Replace("\\", "\\\\")))
                                        {
                                            continue;
                                        }
                                        intf = new Driver(text2);
                                        if (!intf.OpenPort())
                                        {
                                            socket.Send("{\"Function_Failed\":\"openport_driver\"}");
                                            continue;
                                        }
                                    }
                                        break;
                                    // Does nothing when there is no open connection. Replies only
                                    // when ClosePort returns false. The connection object is kept,
                                    // so later commands fail their IsConnect check and are
                                    // skipped.
                                    case "closeport":
                                    {
                                        if (intf == null || !intf.IsConnect || intf.ClosePort()) continue;
                                        socket.Send("{\"Function_Failed\":\"closeport\"}");
                                    }
                                        break;
                                    // Sends the argument verbatim as UTF-8. SendData returning
                                    // zero counts as failure and any non-zero count as success;
                                    // the other send commands below use the same rule.
                                    case "sendcommand":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var bytes = Encoding.UTF8.GetBytes(
                                            ((JProperty) (inorder.First)).Value.ToString());
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"sendcommand\"}");
                                    }
                                        break;
                                    // Same as sendcommand but appends CRLF, so "CLS" becomes
                                    // "CLS\r\n".
                                    case "sendcommand_crlf":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var bytes = Encoding.UTF8.GetBytes(
                                            ((JProperty) (inorder.First)).Value + "\r\n");
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"sendcommand_crlf\"}");
                                    }
                                        break;
                                    // Sends the fixed string "CLS\r\n" and ignores the argument.
                                    case "clearbuffer":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var bytes = Encoding.UTF8.GetBytes("CLS\r\n");
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"clearbuffer\"}");
                                    }
                                        break;
                                    // Prefixes "PRINT " and appends CRLF, so the argument "2,1"
                                    // becomes "PRINT 2,1\r\n".
                                    case "printlabel":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var bytes = Encoding.UTF8.GetBytes("PRINT " +
                                                                           ((JProperty) (inorder.First)).Value
                                                                           + "\r\n");
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"printlabel\"}");
                                    }
                                        break;
                                    // The argument must have exactly seven comma-separated fields;
                                    // any other count is reported as Function_Failed. Fields are
                                    // inserted as text without numeric checks.
                                    case "setup":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var array = ((JProperty) (inorder.First)).Value.ToString().Split(',');
                                        var str = "";
                                        if (array.Length == 7)
                                        {
                                            str += string.Format("SIZE {0} mm, {1} mm\r\n", array[0], array[1]);
                                            str += string.Format("SPEED {0}\r\n", array[2]);
                                            str += string.Format("DENSITY {0}\r\n", array[3]);
                                            var obj = str;
                                            string format;
                                            // Field 4, trimmed, equal to "1" selects BLINE; any
                                            // other value selects GAP.
                                            if (array[4].Trim().Equals("1"))
                                            {
                                                format = "{0} {1} mm, {2} mm\r\n";
                                            }
                                            else
                                            {
                                                format = "{0} {1} mm, {2} mm\r\n";
                                            }
                                            object arg;
                                            if (array[4].Trim().Equals("1"))
                                            {
                                                arg = "BLINE";
                                            }
                                            else
                                            {
                                                arg = "GAP";
                                            }
                                            // Example: "100,50,4,8,1,3,0" produces "SIZE 100 mm,
                                            // 50 mm\r\nSPEED 4\r\nDENSITY 8\r\nBLINE 3 mm, 0
                                            // mm\r\n", sent as a single block.
                                            str = obj + string.Format(format, arg, array[5], array[6]);
                                            var bytes = Encoding.UTF8.GetBytes(str);
                                            var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                            if (num != 0) continue;
                                            socket.Send("{\"Function_Failed\":\"setup\"}");
                                        }
                                        else
                                        {
                                            socket.Send("{\"Function_Failed\":\"setup\"}");
                                        }
                                    }
                                        break;
                                    // Wraps the argument as "BARCODE <argument>\r\n"; the argument
                                    // is passed through unparsed.
                                    case "barcode":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var text = string.Format("BARCODE {0}\r\n",
                                            ((JProperty) (inorder.First)).Value.ToString());
                                        var bytes = Encoding.UTF8.GetBytes(text);
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"barcode\"}");
                                    }
                                        break;
                                    // Wraps the argument as "TEXT <argument>\r\n".
                                    case "printerfont":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var text = string.Format("TEXT {0}\r\n",
                                            ((JProperty) (inorder.First)).Value.ToString());
                                        var bytes = Encoding.UTF8.GetBytes(text);
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"printerfont\"}");
                                    }
                                        break;
                                    // The argument is "path,name" split at the last comma, so the
                                    // path may contain commas but the stored name may not. An
                                    // argument with no comma is skipped.
                                    case "downloadpcx":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        if (((JProperty) (inorder.First)).Value.ToString().LastIndexOf(',') < 0)
                                            continue;
                                        var text = ((JProperty) (inorder.First)).Value.ToString()
                                            .Substring(0,
                                                ((JProperty) (inorder.First)).Value.ToString()
                                                .LastIndexOf(','));
                                        var file_name = ((JProperty) (inorder.First)).Value.ToString()
                                            .Substring(
                                                ((JProperty) (inorder.First)).Value.ToString().LastIndexOf(',') +
                                                1);
                                        // 檔案只限本程式的資料夾內
                                        var folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                        // Relative paths are resolved against the program folder
                                        // and normalized, so ".." segments are collapsed before
                                        // the prefix check below. Because the folder ends with
                                        // exactly one separator, a sibling such as "<folder>X"
                                        // does not pass the check.
                                        text = Path.GetFullPath(Path.Combine(folder, text));
                                        // A resolved path outside the folder, or a missing file,
                                        // is skipped with no reply.
                                        if (!text.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) continue;
                                        if (!File.Exists(text)) continue;
                                        var file = File.ReadAllBytes(text);
                                        // The header carries the byte count of the file. Example:
                                        // a 1200-byte file with name "LOGO.PCX" is sent as
                                        // DOWNLOAD F, "LOGO.PCX",1200, followed by the raw bytes
                                        // and CRLF, all in one SendData call.
                                        var command = "DOWNLOAD F, \"" + file_name + "\"," + file.Length + ",";
                                        var bytes = Encoding.UTF8.GetBytes(command).Concat(file)
                                            .Concat(Encoding.UTF8.GetBytes("\r\n")).ToArray();
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"downloadpcx\"}");
                                    }
                                        break;
                                    // Sends the fixed "FORMFEED\r\n" and ignores the argument.
                                    case "formfeed":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var bytes = Encoding.UTF8.GetBytes("FORMFEED\r\n");
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"formfeed\"}");
                                    }
                                        break;
                                    // Sends two fixed SET lines in one call and ignores the
                                    // argument.
                                    case "nobackfeed":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var bytes = Encoding.UTF8.GetBytes("SET STRIPER OFF\r\nSET TEAR OFF\r\n");
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"nobackfeed\"}");
                                    }
                                        break;
                                    // Builds a byte block via windowsfont.windowsfont_data from
                                    // comma-separated fields and sends it. Failures reply under a
                                    // "windowsfont" key instead of Function_Failed.
                                    case "windowsfont":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var array = new List<string>();
                                        var text = ((JProperty) (inorder.First)).Value.ToString();
                                        // num is the comma that precedes the current field (0 for
                                        // the first field) and num2 is the next comma. The loop
                                        // ends when num becomes -1, after the last field. Example:
                                        // "a,b,,c" gives ["a","b","","c"]; empty fields and a
                                        // trailing empty field are kept.
                                        var num = 0;
                                        var num2 = text.IndexOf(',');
                                        while (num >= 0)
                                        {
                                            if (num2 >= 0)
                                            {
                                                if (num == 0)
                                                {
                                                    array.Add(text.Substring(num, num2 - num));
                                                }
                                                else
                                                {
                                                    array.Add(text.Substring(num + 1, num2 - num - 1));
                                                }
                                            }
                                            else if (num == 0)
                                            {
                                                array.Add(text.Substring(num));
                                            }
                                            else if (num == text.Length - 1)
                                            {
                                                array.Add("");
                                            }
                                            else
                                            {
                                                array.Add(text.Substring(num + 1));
                                            }

                                            num = num2;
                                            if (num >= 0)
                                            {
                                                num2 = text.IndexOf(',', num + 1);
                                            }
                                        }

                                        // Fields 0, 1, 3, 4 and 5 must be non-negative integers
                                        // and field 2 must be a positive integer; fields 6 and 7
                                        // are passed on as strings.
                                        if (!Parser.IsZeroOrPositiveIntegerWithoutDot(array[0]) ||
                                            !Parser.IsZeroOrPositiveIntegerWithoutDot(array[1]) ||
                                            !Parser.IsPositiveIntegerWithoutDot(array[2]) ||
                                            !Parser.IsZeroOrPositiveIntegerWithoutDot(array[3]) ||
                                            !Parser.IsZeroOrPositiveIntegerWithoutDot(array[4]) ||
                                            !Parser.IsZeroOrPositiveIntegerWithoutDot(array[5]))
                                        {
                                            socket.Send("{\"windowsfont\":\"windowsfont\"}");
                                        }
                                        else
                                        {
                                            var bytes = windowsfont.windowsfont_data(Convert.ToInt32(array[0]),
                                                Convert.ToInt32(array[1]),
                                                Convert.ToInt32(array[2]), Convert.ToInt32(array[3]),
                                                Convert.ToInt32(array[4]),
                                                Convert.ToInt32(array[5]), array[6], array[7]);
                                            var num3 = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                            if (num3 != 0) continue;
                                            socket.Send("{\"windowsfont\":\"windowsfont\"}");
                                        }
                                    }
                                        break;
                                    // The argument is Base64 and its decoded bytes are sent as-is,
                                    // for binary data that cannot travel as UTF-8 text.
                                    case "sendUint8Array":
                                    {
                                        if (intf == null || !intf.IsConnect) continue;
                                        var bytes = Convert.FromBase64String(
                                            ((JProperty) (inorder.First)).Value.ToString());
                                        var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                        if (num != 0) continue;
                                        socket.Send("{\"Function_Failed\":\"sendUint8Array\"}");
                                    }
                                        break;
                                    // Queries the printer's status and replies with a list of
                                    // readable states. Driver connections are refused with an
                                    // explanatory message.
                                    case "printerstatus":
                                    {
                                        if (intf == null) continue;
                                        if (intf is Driver)
                                        {
                                            socket.Send(
                                                "{\"Function_Failed\":\"driver interface does not support the printerstatus function\"}");
                                        }
                                        else
                                        {
                                            if (!intf.IsConnect) continue;
                                            // The query is these three fixed bytes, sent without a
                                            // line ending.
                                            var send = new byte[]
                                            {
                                                27,
                                                33,
                                                83
                                            };
                                            var num = intf.SendData(send, Convert.ToUInt32(send.Length));
                                            if (num != 0)
                                            {
                                                // Waits 100 ms so the printer can answer before the
                                                // reply buffer is read; this blocks the job thread
                                                // and delays the queue.
                                                Thread.Sleep(100);
                                                var array = intf.ReadAllReturnValue();
                                                // Finds the first byte 2, then the first byte 3 at
                                                // or after it. These two bytes frame the status
                                                // payload.
                                                var num2 = Parser.IndexOfByteArray(array, new byte[]
                                                {
                                                    2
                                                }, 0, true);
                                                var num3 = Parser.IndexOfByteArray(array, new byte[]
                                                {
                                                    3
                                                }, num2, true);
                                                // The frame must hold exactly four bytes between its
                                                // markers; any other layout is skipped without a
                                                // reply.
                                                if (num2 + 5 != num3) continue;
                                                {
                                                    var array2 = Parser.SubByteArray(array, num2 + 1, num3 - 1);
                                                    if (array2.Length != 4) continue;
                                                    {
                                                        var list = new List<string>();
                                                        // (b | 64) == 64 holds only for b = 0 or b = 64, so
                                                        // "Ready" is reported only when every status byte is
                                                        // one of those two values.
                                                        if ((array2[0] | 64) == 64 && (array2[1] | 64) == 64 &&
                                                            (array2[2] | 64) == 64 && (array2[3] | 64) == 64)
                                                        {
                                                            list.Add("\"Ready\"");
                                                        }
                                                        else
                                                        {
                                                            // Each mask includes bit 64 plus one or more low
                                                            // bits, and a flag matches only when all of them are
                                                            // set. Example: byte 3 = 65 matches 65 ("Out of
                                                            // Paper") but not 66, 68, 72 or 96. Several flags
                                                            // may match at once.
                                                            if ((array2[3] & 65) == 65)
                                                            {
                                                                list.Add("\"Out of Paper\"");
                                                            }

                                                            if ((array2[3] & 66) == 66)
                                                            {
                                                                list.Add("\"Paper Jam\"");
                                                            }

                                                            if ((array2[3] & 68) == 68)
                                                            {
                                                                list.Add("\"Out of Ribbon\"");
                                                            }

                                                            if ((array2[3] & 72) == 72)
                                                            {
                                                                list.Add("\"Ribbon Encoder Err.\"");
                                                            }

                                                            if ((array2[3] & 96) == 96)
                                                            {
                                                                list.Add("\"Head Open\"");
                                                            }

                                                            // Either mask 65 or mask 66 on byte 2 yields a
                                                            // single "Over Heat" entry.
                                                            if ((array2[2] & 65) == 65 || (array2[2] & 66) == 66)
                                                            {
                                                                list.Add("\"Over Heat\"");
                                                            }

                                                            if ((array2[2] & 68) == 68)
                                                            {
                                                                list.Add("\"Print Head Error\"");
                                                            }

                                                            if ((array2[2] & 72) == 72)
                                                            {
                                                                list.Add("\"Cutter Jam\"");
                                                            }

                                                            if ((array2[2] & 80) == 80)
                                                            {
                                                                list.Add("\"Insufficient Memory\"");
                                                            }

                                                            if ((array2[1] & 96) == 96)
                                                            {
                                                                list.Add("\"Unhealthy TPH Dots\"");
                                                            }

                                                            if ((array2[1] & 65) == 65)
                                                            {
                                                                list.Add("\"Paper Low\"");
                                                            }

                                                            if ((array2[1] & 66) == 66)
                                                            {
                                                                list.Add("\"Ribbon Low\"");
                                                            }

                                                            if ((array2[0] & 66) == 66 || (array2[0] & 70) == 70 ||
                                                                (array2[0] & 80) == 80)
                                                            {
                                                                list.Add("\"Printing\"");
                                                            }

                                                            if ((array2[0] & 96) == 96)
                                                            {
                                                                list.Add("\"Pause\"");
                                                            }

                                                            // "Other Error" is added only when no earlier flag
                                                            // matched and byte 0 contains all bits of 69.
                                                            if (list.Count == 0 && (array2[0] & 69) == 69)
                                                            {
                                                                list.Add("\"Other Error\"");
                                                            }
                                                        }

                                                        // Example reply: {"printerstatus":["Out of
                                                        // Paper","Paper Jam"]}; the entries already include
                                                        // their quotes.
                                                        var msg = "{\"printerstatus\":[" +
                                                                  string.Join(",", list.ToArray()) + "]}";
                                                        socket.Send(msg);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Reached only when sending the query itself
                                                // returned zero.
                                                socket.Send("{\"Function_Failed\":\"printerstatus\"}");
                                            }
                                        }
                                    }
                                        break;
                                    // Sends a fixed query, waits 100 ms, and returns whatever
                                    // bytes were read as a string, with CR and LF removed. Driver
                                    // connections are refused.
                                    case "printername":
                                    {
                                        if (intf == null) continue;
                                        if (intf is Driver)
                                        {
                                            socket.Send(
                                                "{\"Function_Failed\":\"driver interface does not support the printername function\"}");
                                        }
                                        else
                                        {
                                            if (!intf.IsConnect) continue;
                                            var bytes = Encoding.UTF8.GetBytes("~!T\r\n");
                                            var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                            if (num != 0)
                                            {
                                                Thread.Sleep(100);
                                                var array = intf.ReadAllReturnValue();
                                                // The reply text is inserted without JSON escaping.
                                                var msg = "{\"printername\":\"" +
                                                          Encoding.UTF8.GetString(array).Replace("\r", "")
                                                              .Replace("\n", "") + "\"}";
                                                socket.Send(msg);
                                            }
                                            else
                                            {
                                                socket.Send("{\"Function_Failed\":\"printername\"}");
                                            }
                                        }
                                    }
                                        break;
                                    // Same flow as printername but with its own query. When the
                                    // connection is not open nothing is sent, without the explicit
                                    // continue used elsewhere.
                                    case "printerserial":
                                    {
                                        if (intf == null) continue;
                                        if (intf is Driver)
                                        {
                                            socket.Send(
                                                "{\"Function_Failed\":\"driver interface does not support the printerserial function\"}");
                                        }
                                        else if (intf.IsConnect)
                                        {
                                            var bytes = Encoding.UTF8.GetBytes("OUT _SERIAL$\r\n");
                                            var num = intf.SendData(bytes, Convert.ToUInt32(bytes.Length));
                                            if (num != 0)
                                            {
                                                Thread.Sleep(100);
                                                var array = intf.ReadAllReturnValue();
                                                var msg = "{\"printerserial\":\"" +
                                                          Encoding.UTF8.GetString(array).Replace("\r", "")
                                                              .Replace("\n", "") + "\"}";
                                                socket.Send(msg);
                                            }
                                            else
                                            {
                                                socket.Send("{\"Function_Failed\":\"printerserial\"}");
                                            }
                                        }
                                    }
                                        break;
                                }
                            }
                        }
                    }
                }

                // Sent once, after all batch entries, for every message that does not throw,
                // including the simple list and about requests.
                socket.Send("Finished");
            }
            catch (Exception ex)
            {
                // Any exception, such as bad JSON, bad Base64, a failed conversion or a missing
                // field, stops the rest of the batch; the finally block still runs after this
                // return.
                Console.WriteLine(ex.StackTrace);
                return ret;
            }
            finally
            {
                // 批次結束或中途出錯時, 關閉仍開著的 port
                if (intf != null && intf.IsConnect) intf.ClosePort();
            }

            // A "success" result means only that no exception escaped; individual steps may still
            // have reported Function_Failed.
            return "success";
        }

        /// <summary>
        /// Rescans supported USB devices, rebuilds usb_paths from them and returns them as JSON.
        /// Example: {"usb_list":[{"USBPath":"&lt;base64&gt;","USBName":"&lt;name&gt;"}]}.
        /// </summary>
        public string get_usblist()
        {
            // list2 is index-aligned with list, so list2[i] is the printer name for the path in
            // list[i].
            var list = USB.SearchSupportedUSBDevice().ToList<string>();
            var list2 = list
                .Select(x => USB.getUSBPrinterName(x))
                .ToList<string>();
            // Cleared first, so paths from an earlier scan stop being accepted by openport_usb
            // once they are no longer found.
            this.usb_paths.Clear();
            for (var i = 0; i < list.Count; i++)
            {
                // Duplicate paths are dropped; the SortedList then orders entries by path, not by
                // discovery order.
                if (!this.usb_paths.ContainsKey(list[i]))
                {
                    this.usb_paths.Add(list[i], list2[i]);
                }
            }

            var text = "";
            text += "{";
            text += "\"usb_list\":[";
            for (var j = 0; j < this.usb_paths.Count; j++)
            {
                // The path is sent as Base64 of its UTF-8 bytes, which openport_usb decodes back;
                // the name is inserted as plain text.
                text = text + "{\"USBPath\":\"" +
                       Convert.ToBase64String(Encoding.UTF8.GetBytes(this.usb_paths.GetKey(j).ToString())) +
                       "\",\"USBName\":\"" + this.usb_paths.GetByIndex(j).ToString() +
                       "\"}";
                if (j != list.Count - 1)
                {
                    text += ",";
                }
            }

            text += "]}";
            return text;
        }

        /// <summary>
        /// Reloads the installed printer driver names into driver_names and returns them as
        /// {"driver_list":[{"DriverName":"..."}]}, with commas between entries.
        /// </summary>
        public string get_driverlist()
        {
            var printerDriverNames = Driver.GetPrinterDriverNames();
            this.driver_names.Clear();
            this.driver_names.AddRange(printerDriverNames);
            var text = "";
            text += "{";
            text += "\"driver_list\":[";
            for (var i = 0; i < printerDriverNames.Count; i++)
            {
                // Names are inserted as raw text without JSON escaping; see openport_driver for
                // how backslashes are matched.
                text = text + "{\"DriverName\":\"" + printerDriverNames[i] + "\"}";
                if (i != printerDriverNames.Count - 1)
                {
                    text += ",";
                }
            }

            text += "]}";
            return text;
        }

        /// <summary>
        /// Returns the first supported USB device path from a fresh scan, or "" when none is found.
        /// Used when openport_usb has an empty argument and does not depend on usb_paths.
        /// </summary>
        public string get_firstusb()
        {
            var list = USB.SearchSupportedUSBDevice().ToList<string>();
            if (list.Count > 0)
            {
                return list[0];
            }

            return "";
        }

        /// <summary>
        /// Minimizing hides the window from the taskbar and shows the tray icon instead; the
        /// "Start" balloon appears only on the first minimize.
        /// </summary>
        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            if (base.WindowState == FormWindowState.Minimized)
            {
                base.Hide();
                this.notifyIcon1.Visible = true;
                if (this.IsStart)
                {
                    this.notifyIcon1.ShowBalloonTip(3000, base.Text, "Start", ToolTipIcon.Info);
                    this.IsStart = false;
                }
            }
        }

        /// <summary>
        /// The Hide button minimizes; the hide is repeated here in case SizeChanged did not already
        /// do it.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            base.WindowState = FormWindowState.Minimized;
            if (base.WindowState == FormWindowState.Minimized)
            {
                base.Hide();
                this.notifyIcon1.Visible = true;
            }
        }

        /// <summary>
        /// Closing the form ends the application; the Exit menu item below does the same.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        /// <summary>
        /// Minimizes as soon as the form appears, which through SizeChanged sends it straight to
        /// the tray at startup.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            base.WindowState = FormWindowState.Minimized;
        }

        private void menuItem_exit_Click(object Sender, EventArgs e)
        {
            base.Close();
        }

        /// <summary>
        /// Shows the port dialog with the current port. On OK the new port is saved to the
        /// registry, stored in NetPort and the server is restarted on it. The dialog is disposed
        /// either way.
        /// </summary>
        private void menuItem_port_Click(object Sender, EventArgs e)
        {
            var change_Port = new Change_Port(this.NetPort);
            change_Port.StartPosition = FormStartPosition.CenterScreen;
            change_Port.ShowDialog();
            if (change_Port.DialogResult == DialogResult.OK)
            {
                this.reg.set_registry(Registry._reg_Port, change_Port.Port);
                this.NetPort = change_Port.Port;
                // Restarting disposes the old server, so clients connected to the old port lose
                // their connection.
                this.server_start();
            }
            change_Port.Dispose();
        }

        /// <summary>
        /// Shows the product name and Version in a message box owned by this form.
        /// </summary>
        private void menuItem_about_Click(object Sender, EventArgs e)
        {
            MessageBox.Show(this, "SOLVOFEN PrintServer" + "\r\n" + "Version: " + Version);
        }

        /// <summary>
        /// Opens the autostart dialog; its result is not read here.
        /// </summary>
        private void menuItem_autostart_Click(object Sender, EventArgs e)
        {
            var change_AutoStart = new Change_AutoStart();
            change_AutoStart.StartPosition = FormStartPosition.CenterScreen;
            change_AutoStart.ShowDialog();
        }

        /// <summary>
        /// Disposing components also releases the tray icon that InitNotifyIcon added to the
        /// container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the Hide and Exit buttons and hooks Shown and SizeChanged. With the control box
        /// and the minimize and maximize boxes turned off, the window can be hidden or closed only
        /// through these buttons or the tray menu.
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new Button();
            this.button2 = new Button();
            base.SuspendLayout();
            this.button1.Location = new Point(27, 13);
            this.button1.Margin = new Padding(3, 4, 3, 4);
            this.button1.Name = "button1";
            this.button1.Size = new Size(87, 29);
            this.button1.TabIndex = 0;
            this.button1.Text = "Hide";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            this.button2.Location = new Point(160, 13);
            this.button2.Margin = new Padding(3, 4, 3, 4);
            this.button2.Name = "button2";
            this.button2.Size = new Size(87, 29);
            this.button2.TabIndex = 0;
            this.button2.Text = "Exit";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click);
            base.AutoScaleDimensions = new SizeF(7f, 15f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(274, 51);
            this.ControlBox = false;
            base.Controls.Add(this.button2);
            base.Controls.Add(this.button1);
            this.Font = new Font("Arial", 9f);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Margin = new Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.Text = "SOLVOFEN Printer Server";
            base.Shown += new EventHandler(this.Form1_Shown);
            base.SizeChanged += new EventHandler(this.Form1_SizeChanged);
            base.ResumeLayout(false);
        }
    }
}
