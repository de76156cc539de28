// Starts the plug-in the way the host does: the main window opens, RunOnStart once it has loaded,
// RunOnClose when it closes.
using System;
using System.Windows.Forms;
using gdGCS;
using RtkInjectPlugin;

static class Program
{
    [STAThread]
    static void Main()
    {
        MainView view = MainView.GetInstance();
        RtkInject plugin = new RtkInject();
        view.Load += (s, e) => plugin.RunOnStart();
        view.FormClosed += (s, e) => plugin.RunOnClose();
        Application.Run(view);
    }
}
