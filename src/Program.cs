/*
 * Entry point. A second launch hands its arguments to the running instance and exits; the first
 * runs MainForm and releases the single-instance mutex after the form closes.
 */
using AssinadorWF.Utils;
using System;
using System.Windows.Forms;

namespace AssinadorWF
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            if (!SingleInstance.Start())
            {
                SingleInstance.ShowFirstInstance();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            SingleInstance.Stop();
        }
    }
}
