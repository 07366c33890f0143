/*
 * Starts the installer: it registers a handler that shows the full text of any unhandled UI-thread
 * exception, then opens the main window.
 */
using System;
using System.Windows;

namespace LanroTor
{
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            this.DispatcherUnhandledException += (s, args) =>
            {
                System.Windows.MessageBox.Show(args.Exception.ToString(), "Error en Instalador", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // Marking the exception handled keeps the installer running after the message.
                args.Handled = true;
            };
            var win = new MainWindow();
            win.Show();
        }
    }
}
