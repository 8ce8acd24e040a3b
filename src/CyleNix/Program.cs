/*
 * Starts the Windows Forms app. It routes UI-thread exceptions to a handler that writes a
 * timestamp and stack trace to Log.txt beside the executable. A named mutex limits the app to a
 * single running instance: the first runs Form1 as MainForm, and a second shows a message and
 * exits.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace CyleNix
{
    static class Program
    {
        public static Form MainForm;

        /// <summary>
        /// 將 Exception 寫入 Log 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Exception errmsg = null;
            errmsg = e.Exception;
            string path = Path.GetDirectoryName(Application.ExecutablePath) + @"\Log.txt";
            // A new file gets the entry with no separator; each later entry is preceded by a row
            // of '=' characters. Only the stack trace is written, not the exception message.
            if (!File.Exists(path))
            {
                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.WriteLine(DateTime.Now.ToString() + "\r\n" + errmsg.StackTrace);
                }
            }
            else
            {
                using (StreamWriter log = File.AppendText(path))
                {
                    log.WriteLine("==========================================");
                    log.WriteLine(DateTime.Now.ToString() + "\r\n" + errmsg.StackTrace);
                }
            }
        }

        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both the handler and SetUnhandledExceptionMode must be in place before
            // Application.Run creates any window.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

            // Route all UI thread exceptions to the ThreadException handler
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Make sure this application runs only once
            bool createNew;
            // createNew is true only for the process that created the named mutex, so a second
            // launch sees false.
            Mutex m = new Mutex(true, "CyleNix", out createNew);

            if (createNew)
            { // 程式尚未執行中
                MainForm = new Form1();
                Application.Run(MainForm);
                // Reached after the main form closes and Run returns.
                m.ReleaseMutex();
            }
            else
            { // 有其他程式正在執行
                MessageBox.Show("SOLVOFEN PrintServer已在执行中!", "系统信息", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Application.Exit();
            }
        }
    }
}
