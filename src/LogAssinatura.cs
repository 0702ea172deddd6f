/*
 * A small log window that prefixes each line with the time. AdicionarLog can be called from any
 * thread: off the window's thread it queues itself with BeginInvoke and returns without waiting,
 * so lines from several threads appear in the order they reach the window's message loop.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AssinadorWF
{
    public class LogAssinatura : Form
    {
        private TextBox txtLog;

        public LogAssinatura()
        {
            InitializeComponent();
            // A janela é criada no thread da tela, e os workers escrevem nela por Invoke
            CreateHandle();
        }

        /// <summary>
        /// Clears the box directly, with no marshalling, so it must be called on the thread that
        /// created the window.
        /// </summary>
        public void Limpar()
        {
            txtLog.Clear();
        }

        public void AdicionarLog(string texto)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    AdicionarLog(texto);
                });
            }
            else
            {
                txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + " - " + texto + Environment.NewLine);
            }
        }

        private void InitializeComponent()
        {
            this.txtLog = new TextBox();
            this.SuspendLayout();
            // 
            // txtLog
            // 
            this.txtLog.Dock = DockStyle.Fill;
            this.txtLog.Font = new Font("Calibri", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Vertical;
            this.txtLog.TabIndex = 0;
            // 
            // LogAssinatura
            // 
            this.ClientSize = new Size(605, 160);
            this.ControlBox = false;
            this.Controls.Add(this.txtLog);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "LogAssinatura";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "Log do Assinador";
            this.ResumeLayout(false);
        }
    }
}
