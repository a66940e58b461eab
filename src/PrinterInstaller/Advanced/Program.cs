/*
 * Starts the tabbed installer form on a single-threaded apartment thread and turns any exception
 * escaping the message loop into an error dialog instead of a crash.
 */
using System;
using System.Windows.Forms;

namespace PrinterInstaller.Advanced
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TabbedMainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("發生錯誤：" + ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
