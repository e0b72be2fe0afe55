using System.Windows;
using System.Windows.Threading;

namespace Quotation_Generator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Keep unexpected UI-thread errors inside the desktop app instead of crashing the host.
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // The main window is assigned explicitly because this startup handler creates it in
            // code instead of relying on a startup URI.
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
        }

        private void App_DispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher running, so the app continues
            // after showing the message.
            e.Handled = true;
            MessageBox.Show(
                "An unexpected error occurred.\n\n" + e.Exception.Message,
                "Quotation Generator",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
