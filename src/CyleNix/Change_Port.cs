/*
 * Dialog that edits a port number as text: the box starts with the given value. OK copies the text
 * into Port and closes with DialogResult.OK only when Parser.IsPositiveIntegerWithoutDot accepts
 * it.
 */
namespace CyleNix
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using CyleNix.Properties;

    /// <summary>
    /// 修改端口号: OK 只接受正整數, 由 Port 交出
    /// </summary>
    public class Change_Port : Form
    {
        public string Port;
        private Label label1;
        private TextBox textBox1;
        private Button button_ok;
        private Button button_cancel;

        public Change_Port(string port)
        {
            this.InitializeComponent();
            this.Port = port;
            this.textBox1.Text = port;
        }

        private void button_ok_Click(object sender, EventArgs e)
        {
            if (!Parser.IsPositiveIntegerWithoutDot(this.textBox1.Text))
            {
                MessageBox.Show(this, "端口号必须为正整数!", "系统信息", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                // Returning here keeps the dialog open and leaves Port at its previous value.
                return;
            }
            this.Port = this.textBox1.Text;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.textBox1 = new TextBox();
            this.button_ok = new Button();
            this.button_cancel = new Button();
            base.SuspendLayout();
            this.label1.Location = new Point(12, 16);
            this.label1.Name = "label1";
            this.label1.Size = new Size(60, 20);
            this.label1.Text = "端口号";
            this.textBox1.Location = new Point(80, 13);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(167, 23);
            this.textBox1.TabIndex = 0;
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
            base.Controls.Add(this.label1);
            base.Controls.Add(this.textBox1);
            base.Controls.Add(this.button_ok);
            base.Controls.Add(this.button_cancel);
            this.Font = new Font("Arial", 9f);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Change_Port";
            this.Text = "修改端口号";
            base.ResumeLayout(false);
        }
    }
}
