using System.Windows;

namespace NORROMEX
{
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            FileAssociationManager.EnsureRegistered();

            // A .slmch file opened from Explorer comes as the first argument (%1)
            new MainWindow(e.Args.Length > 0 ? e.Args[0] : null).Show();
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            SnmpManager.StopAllPolling();
            SnmpTrapListener.Stop();
        }
    }
}
