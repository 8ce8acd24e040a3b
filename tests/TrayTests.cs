/*
 * Works the program's tray menu by reading its private contextMenu1 field and clicking an item,
 * which blocks while the item's modal dialog runs its own message loop. A 200 ms timer keeps
 * ticking inside that loop and hands each step, in turn, the most recently opened modal form. An
 * exception from a step is stored, every modal form is closed so the click returns, and the
 * exception is rethrown on the test thread. The tests cover the port dialog, which must refuse
 * empty input, and the autostart checkbox, which writes and deletes a value under the current
 * user's Run key.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CyleNix.Tests
{
    // The tray menu's dialogs, worked as a user does: a WinForms timer takes one step a tick while
    // the menu item's modal dialog is open.
    public class TrayTests
    {
        /// <summary>
        /// The per-user key Windows reads at logon to start programs.
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        private static void ClickTrayMenu(Form1 form, int index, params Action<Form>[] steps)
        {
            var menu = (ContextMenu)typeof(Form1).GetField("contextMenu1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            var next = 0;
            Exception failed = null;
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    // The last modal form in the list is taken as the innermost dialog, such as a
                    // message box opened over the port dialog.
                    var open = Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList();
                    var step = steps[next++];
                    // Stopping after the final step keeps extra ticks from indexing past the
                    // array.
                    if (next == steps.Length) timer.Stop();
                    // The step runs after the tick, so that a message box it opens lets the timer tick on.
                    open.Last().BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            step(open.Last());
                        }
                        catch (Exception ex)
                        {
                            failed = ex;
                            timer.Stop();
                            open.ForEach(f => f.Close());
                        }
                    }));
                };
                timer.Start();
                menu.MenuItems[index].PerformClick();
            }
            if (failed != null) throw failed;
        }

        private static void Enter(Form dialog, string text)
        {
            // Single throws unless the dialog has exactly one text box.
            dialog.Controls.OfType<TextBox>().Single().Text = text;
            ((Button)dialog.AcceptButton).PerformClick();
        }

        [Fact]
        public void Port_dialog_refuses_an_empty_field_then_moves_the_server_to_the_new_port()
        {
            var reg = new Registry();
            // A separate Form1 reads this port, so its server stays off 8888, which TestHost.Form
            // uses. The finally block restores 8888 for later tests.
            reg.set_registry(Registry._reg_Port, "18892");
            try
            {
                var form = new Form1();
                Form owner = null;
                ClickTrayMenu(form, 0,
                    dialog => Enter(dialog, ""),
                    message =>
                    {
                        Assert.Equal("系统信息", message.Text);
                        owner = message.Owner;
                        ((Button)message.AcceptButton).PerformClick();
                    },
                    dialog =>
                    {
                        // The message box must belong to the port dialog, and that dialog must
                        // still be open with no result, which shows the empty entry did not close
                        // it.
                        Assert.Same(owner, dialog);
                        Assert.Equal(DialogResult.None, dialog.DialogResult);
                        Enter(dialog, "18893");
                    });

                Assert.Equal("18893", reg.get_registry(Registry._reg_Port));
                // The stored port changes, and a server is answering on 18893.
                Assert.Equal(new[] { "{\"about\":\"1.0.0.8\"}", "Finished" }, TestHost.Ask("{\"about\":\"\"}", 18893));
            }
            finally
            {
                reg.set_registry(Registry._reg_Port, "8888");
            }
        }

        [Fact]
        public void Autostart_dialog_sets_and_removes_the_run_value()
        {
            // CreateSubKey opens the key or creates it if missing. GetValue returns null when the
            // value is absent.
            Func<object> run = () => Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey).GetValue(Registry._reg_name);
            Action<bool> choose = ticked => ClickTrayMenu(TestHost.Form, 1, dialog =>
            {
                var box = dialog.Controls.OfType<CheckBox>().Single();
                // The box must start unticked before choosing true, so the test expects autostart
                // to be off at the start.
                Assert.Equal(!ticked, box.Checked);
                box.Checked = ticked;
                ((Button)dialog.AcceptButton).PerformClick();
            });

            choose(true);
            // The executable path is stored in quotes.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", run());
            choose(false);
            Assert.Null(run());
        }
    }
}
