using Dalvetra.Interfaces;
using Dalvetra.Services;
using Dalvetra.ViewModels;
using SylaVex.Services;
using Dalvetra.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using System;
using System.Diagnostics;
using System.IO;

namespace Dalvetra
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Reads the activation kind from AppLifecycle, because the LaunchActivatedEventArgs
            // passed to OnLaunched do not report protocol activation.
            var appActivationArguments = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs();
            if (appActivationArguments.Kind == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.Protocol)
            {
                // The companion vault executable is expected in a subfolder of the install
                // directory; if it is missing, Start throws and the launch fails.
                var exeFilename = Path.Combine(AppContext.BaseDirectory, @"SylaZaUwp\SylaZaVault.exe");
                // For a Protocol activation, Data carries IProtocolActivatedEventArgs, and the
                // full link is handed on as a single argument.
                var protocolArgs = appActivationArguments.Data as Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs;

                // ArgumentList quotes the link as one argument, so spaces or ampersands in the URI
                // are not split into separate arguments.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = exeFilename,
                    ArgumentList = { protocolArgs.Uri.ToString() },
                    UseShellExecute = false,
                    CreateNoWindow = false,
                };
                var proProcess = new System.Diagnostics.Process() { StartInfo = processStartInfo };
                proProcess.Start();
                // Blocks the UI thread until the vault exits; no window is open yet, so nothing is
                // shown meanwhile.
                proProcess.WaitForExit();

                // Ends this process so a protocol launch never goes on to register services or
                // open the main window.
                Process.GetCurrentProcess().Kill();
            }



            // WebView "BeginInvoke" services warranting this environment variable.
            Environment.SetEnvironmentVariable("WEBVIEW2_USE_VISUAL_HOSTING_FOR_OWNED_WINDOWS", "1");

            // The service container is built once per launch; every service here is a singleton,
            // so all callers share one instance.
            CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.ConfigureServices(
                new ServiceCollection()
                    // DEVELOPER: Add Your ViewModels Below:
                    .AddSingleton<MainWindowViewModel>()

                    // DEVELOPER: Add Your Services Below:
                    .AddSingleton<IAppData, AppDataService>()
                    .AddSingleton<AppSettingsService>()
                    .AddSingleton<BluetoothLEService>()
                    .AddSingleton<BluetoothClassicService>()
                    .AddSingleton<CommandService>()
                    .AddSingleton<DispatcherService>()
                    .AddSingleton<EasyStudentSignInService>()
                    .AddSingleton<EventHandlerService>()
                    .AddSingleton<WebViewService>()
                    .AddSingleton<AppWindowService>()
                    .AddSingleton<LightDarkModeService>()
                   .BuildServiceProvider());


            // The window is kept in a field so it stays referenced for the life of the app.
            m_window = new MainWindow();

            m_window.Activate();
        }

        private Window? m_window;
    }
}
