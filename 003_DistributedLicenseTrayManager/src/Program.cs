/*
 * Runs ProgramContext as a windowless message loop on an STA thread, with visual styles enabled
 * before it starts.
 */
namespace DistributedLicense.TrayManager
{
    using System;
    using System.Windows.Forms;

    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ProgramContext());
        }
    }
}
