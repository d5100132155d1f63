/*
 * Sets up log4net's basic console logging, then runs MainForm on this STA thread until the form
 * closes.
 */
using System;
using System.Windows.Forms;

namespace ObmeTix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            log4net.Config.BasicConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
