/*
 * Sets up the app window: takes its view model from the service container, extends content into
 * the title bar, passes the named controls and window handle to the view model's services, wires
 * the WebView2 and window events, then tells the view model setup is done.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Dalvetra.Utilities;
using Dalvetra.ViewModels;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Dalvetra
{
    /// <summary>
    /// The app's one window: a custom title bar, the kiosk banner and the WebView2. It hands its
    /// controls to the services before the view model starts the web app.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved before the constructor body runs, so the container must be configured before
        /// any window is created; GetRequiredService throws otherwise.
        /// </summary>
        public MainWindowViewModel ViewModel { get; } = Ioc.Default.GetRequiredService<MainWindowViewModel>();

        public MainWindow()
        {
            InitializeComponent();

            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);

            // These calls must follow InitializeComponent, which creates the named controls passed
            // below.
            MessageBoxUtil.SetWindow(this);
            ViewModel.DispatcherSrv.SetHWnd(WindowNative.GetWindowHandle(this));
            ViewModel.DispatcherSrv.SetControls(this, DalvetraWebView2, ConnectionErrorGrid, WebView2InstallErrorGrid, BackButton, RefreshButton, HomeButton);
            ViewModel.CommandSrv.SetControls(this, SettingsButton);
            ViewModel.EventHandlerSrv.SetControls(BatteryIconTextBlock, BannerImage, ContextMenu, HideSettingsMenuItem, this, ErrorGridButton);
            ViewModel.LightDarkModeSrv.SetControls(AppWindow);
            ViewModel.AppWindowSrv.SetControls(this, BackButton, RefreshButton, HomeButton, DotsButton);
            ViewModel.WebViewSrv.SetWebView2(this, DalvetraWebView2);

            DalvetraWebView2.CoreWebView2Initialized += async (sender, args) => await ViewModel.WebView2InitializedCommandCommand.ExecuteAsync(null);
            // Closing the window disposes the WebView2 through the service.
            Closed += (sender, args) => ViewModel.WebViewSrv.DisposeWebView2();

            // Called last, once every service has its controls and both events are attached.
            ViewModel.InitializeMainWindowComplete();
        }
    }
}
