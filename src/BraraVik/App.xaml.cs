using BraraVik.Helper;
using System;
using System.Threading;
using System.Windows;

namespace BraraVik
{
    /// <summary>
    /// Opens MainWindow; with SingleInstance on, a second start brings the running window back
    /// instead and ends.
    /// </summary>
    public partial class App : Application
    {
        private static Mutex _instanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            bool isFirstInstance;
            _instanceMutex = new Mutex(true, "BraraVik", out isFirstInstance);
            if (!isFirstInstance && Convert.ToBoolean(ConfigHelper.GetValue("SingleInstance", ConfigHelper.GetConfig())))
            {
                Interop.PostMessage((IntPtr)Interop.HWND_BROADCAST, Interop.WM_SHOWBRARAVIK, IntPtr.Zero, IntPtr.Zero);
                Shutdown();
                return;
            }
            new MainWindow().Show();
        }
    }
}
