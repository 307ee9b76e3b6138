// Launcher for Mono, which lacks WindowsIdentity.User and user32.dll: does what VersandhelferWindow.Main does
// after its Windows-only single-instance check.
using System;
using System.Windows.Forms;

static class Start
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run((Form)Activator.CreateInstance(Type.GetType("VersandhelferWindow, Altavio Versandhelfer"), true));
    }
}
