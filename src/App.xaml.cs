/*
 * Bootstraps the WPF process: it fixes the culture and HTTPS settings, installs handlers that show
 * unhandled errors in a message box, then runs a loop of login dialog then main dialog that
 * repeats until the user stops switching accounts, and ends with an explicit shutdown.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;

namespace DRM_X5Client
{
    /// <summary>
    /// Application entry point. Startup shows the login window and, on
    /// success, the main window; the application shuts down explicitly.
    /// </summary>
    public partial class App : Application
    {
        public const string AppTitle = "DRM-X 5.0 Media Packager";

        protected override void OnStartup(StartupEventArgs e)
        {
            // Without explicit shutdown, closing the modal login window would count as the last
            // window closing and end the process before the main window opens.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Only the current thread's cultures are fixed, so parsing and formatting on this
            // thread do not vary with the user's regional settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 20;
            // The callback accepts a server certificate only when the platform reported no policy
            // errors, and it applies to every connection made through ServicePointManager in the
            // process.
            ServicePointManager.ServerCertificateValidationCallback = OnServerCertificateValidation;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            base.OnStartup(e);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppConfig cfg = AppConfig.Load();

            // LoginWindow -> (on success) MainWindow. If the user
            // clicks "Switch account", MainWindow returns true and we loop back
            // to the login screen instead of exiting.
            bool reopenLogin;
            do
            {
                LoginWindow login = new LoginWindow(cfg);
                bool? loginResult = login.ShowDialog();
                // A cancelled or closed login (false or null) and a missing session both leave the
                // loop and fall through to Shutdown.
                if (loginResult != true) break;
                LoginSession session = login.Session;
                if (session == null) break;

                MainWindow main = new MainWindow(cfg, session);
                bool? mainResult = main.ShowDialog();
                reopenLogin = (mainResult == true);
            } while (reopenLogin);

            Shutdown();
        }

        private bool OnServerCertificateValidation(object sender, X509Certificate certificate,
                                                   X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ShowFatal(e.Exception);
            // Marking the exception handled keeps the dispatcher running, so the app stays open
            // after the message box closes.
            e.Handled = true;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; such an object becomes null here and shows
            // the generic text. Handling this event does not stop the process from terminating.
            ShowFatal(e.ExceptionObject as Exception);
        }

        private void ShowFatal(Exception ex)
        {
            MessageBox.Show(ex == null ? "Unknown error." : ex.Message, AppTitle,
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
