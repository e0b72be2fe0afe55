namespace Quotation_Generator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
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
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher running, so the app continues
            // after showing the message.
            e.Handled = true;
            System.Windows.MessageBox.Show(
                "An unexpected error occurred.\n\n" + e.Exception.Message,
                "Quotation Generator",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }
}
