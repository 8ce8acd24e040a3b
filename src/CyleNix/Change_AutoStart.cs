/*
 * Dialog for starting the program at logon: it shows whether the current user's Run key holds a
 * value named Registry._reg_name. On OK it writes the quoted executable path under that name or
 * deletes it, and Cancel leaves the registry alone.
 */
namespace CyleNix
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// 开机时自动执行: 設定或移除 HKCU 的 Run 值 (名稱為 Registry._reg_name)
    /// </summary>
    public class Change_AutoStart : Form
    {
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private CheckBox checkBox1;
        private Button button_ok;
        private Button button_cancel;

        public Change_AutoStart()
        {
            this.InitializeComponent();
            // The full name Microsoft.Win32.Registry is needed because Registry alone is this
            // program's own class; CreateSubKey opens the key and creates it if it is missing.
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
            {
                this.checkBox1.Checked = run.GetValue(Registry._reg_name) != null;
            }
        }

        private void button_ok_Click(object sender, EventArgs e)
        {
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (this.checkBox1.Checked)
                {
                    // The quotes keep an executable path that contains spaces as one command at
                    // logon.
                    run.SetValue(Registry._reg_name, "\"" + Application.ExecutablePath + "\"");
                }
                else
                {
                    // With false, DeleteValue does nothing when the value is already absent
                    // instead of throwing.
                    run.DeleteValue(Registry._reg_name, false);
                }
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.checkBox1 = new CheckBox();
            this.button_ok = new Button();
            this.button_cancel = new Button();
            base.SuspendLayout();
            this.checkBox1.Location = new Point(12, 13);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(235, 24);
            this.checkBox1.TabIndex = 0;
            this.checkBox1.Text = "开机时自动执行";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.button_ok.Location = new Point(80, 48);
            this.button_ok.Name = "button_ok";
            this.button_ok.Size = new Size(80, 29);
            this.button_ok.TabIndex = 1;
            this.button_ok.Text = "确定";
            this.button_ok.UseVisualStyleBackColor = true;
            this.button_ok.Click += new EventHandler(this.button_ok_Click);
            this.button_cancel.DialogResult = DialogResult.Cancel;
            this.button_cancel.Location = new Point(167, 48);
            this.button_cancel.Name = "button_cancel";
            this.button_cancel.Size = new Size(80, 29);
            this.button_cancel.TabIndex = 2;
            this.button_cancel.Text = "取消";
            this.button_cancel.UseVisualStyleBackColor = true;
            base.AcceptButton = this.button_ok;
            base.CancelButton = this.button_cancel;
            base.ClientSize = new Size(262, 90);
            base.Controls.Add(this.checkBox1);
            base.Controls.Add(this.button_ok);
            base.Controls.Add(this.button_cancel);
            this.Font = new Font("Arial", 9f);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Change_AutoStart";
            this.Text = "开机时自动执行";
            base.ResumeLayout(false);
        }
    }
}
