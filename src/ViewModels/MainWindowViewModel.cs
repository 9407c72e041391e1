/*
 * Runs the main window as a WebView2 shell. It resolves shared services, keeps its own back
 * history for the web view, and decides for every navigation whether to allow it, cancel it, sign
 * out, hand it to a bundled helper executable or open it in the default browser, using domain
 * lists from the cached remote settings. WebView2InitializedCommand attaches the navigation and
 * message handlers and registers the startup script. After that, those handlers share backHistory,
 * parentTabUri, mostRecentDomain and isNewWindowOpened. Pages post JSON through the injected
 * window.external.notify shim, and WebView2WebMessageReceived routes robot connect, read and write
 * requests to the classic or BLE Bluetooth service, answering through page callbacks. Network
 * changes and finished navigations feed CheckNetworkConnectivity, which swaps the web view for an
 * error grid on the dispatcher thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.LockScreen;
using Windows.Data.Json;
using Windows.Devices.Power;
using Windows.Graphics;
using Windows.Networking.Connectivity;
using Windows.UI.ViewManagement;
using Dalvetra.Services;
using Dalvetra.Utilities;
using Microsoft.Web.WebView2.Core;
using SylaVex.Services;

namespace Dalvetra.ViewModels
{
    public partial class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Service instances are resolved once in the constructor from the toolkit's default Ioc
        /// container and shared with the event handlers below.
        /// </summary>
        public AppSettingsService AppSettingsSrv;
        public BluetoothLEService BluetoothLESrv;
        public BluetoothClassicService BluetoothClassicSrv;
        public CommandService CommandSrv;
        public DispatcherService DispatcherSrv;
        public EasyStudentSignInService EasyStudentSrv;
        public EventHandlerService EventHandlerSrv;
        public SylaVex.Services.LightDarkModeService LightDarkModeSrv;
        public SylaVex.Services.AppWindowService AppWindowSrv;
        public WebViewService WebViewSrv;

        #region VIEWS


        /// <summary>
        /// Each [ObservableProperty] field makes the toolkit generate a public property with the
        /// capitalised name that raises change notification. The code below always assigns those
        /// generated properties, never the fields, so bound controls update.
        /// </summary>
        [ObservableProperty]
        private Visibility webView2Visibility = Visibility.Visible;

        [ObservableProperty]
        private Visibility windowTitleBarBackBtnVisibility = Visibility.Visible;

        [ObservableProperty]
        private bool windowTitleBarBackBtnEnabled = true;

        [ObservableProperty]
        private Visibility windowTitleBarRefreshBtnVisibility = Visibility.Visible;

        [ObservableProperty]
        private bool windowTitleBarRefreshBtnEnabled = true;

        [ObservableProperty]
        private Visibility windowTitleBarHomeBtnVisibility = Visibility.Collapsed;

        /// <summary>
        /// The home button starts disabled and collapsed. CoreWebView2_NavigationStarting enables
        /// and shows it for internal pages other than the start page and the school menu.
        /// </summary>
        [ObservableProperty]
        private bool windowTitleBarHomeBtnEnabled;

        [ObservableProperty]
        private Visibility windowTitleBarDotsBtnVisibility = Visibility.Visible;

        [ObservableProperty]
        private bool windowTitleBarDotsBtnEnabled = true;

        [ObservableProperty]
        private Visibility tabToolbarVisiblity = Visibility.Collapsed;

        [ObservableProperty]
        private Visibility bannerBarVisiblity = Visibility.Collapsed;

        [ObservableProperty]
        private Visibility settingsButtonVisibility = Visibility.Visible;

        [ObservableProperty]
        private Visibility webProgressBarVisibility = Visibility.Visible;

        /// <summary>
        /// Set only from the result of the update check in CheckForUpdatesClickCommand.
        /// </summary>
        [ObservableProperty]
        private double webProgressBarValue = default;

        [ObservableProperty]
        private bool webProgressBarIsIndeterminate;

        /// <summary>
        /// Visible while CheckNetworkConnectivity finds no internet access. Its earlier value
        /// decides whether a restored connection triggers GoBack.
        /// </summary>
        [ObservableProperty]
        private Visibility connectionErrorGridVisiblity = Visibility.Collapsed;

        [ObservableProperty]
        private Visibility webView2InstallErrorVisiblity = Visibility.Collapsed;

        [ObservableProperty]
        private string batteryIconText = "";


        #endregion



        #region VARIABLES

        /// <summary>
        /// Set by CoreWebView2_NewWindowRequested when a popup is redirected into this same web
        /// view. CoreWebView2_NavigationCompleted consumes it to re-inject the startup script once.
        /// </summary>
        private bool isNewWindowOpened = false;

        /// <summary>
        /// Used as a stack of visited absolute URIs, where the last entry is the current page.
        /// AddBackHistory pushes onto it, GoBack pops it, and an empty stack means GoBack signs
        /// out.
        /// </summary>
        private List<string> backHistory = new();

        /// <summary>
        /// The three was*Hidden flags record which title bar buttons the offline branch of
        /// CheckNetworkConnectivity collapsed, so the online branch restores only those buttons.
        /// </summary>
        private bool wasBackBtnHidden = false;

        private bool wasRefreshBtnHidden = false;

        private bool wasHomeBtnHidden = false;

        /// <summary>
        /// The page that was showing when the first popup was redirected. An empty string means no
        /// popup tab is open, and GoBack clears it when it returns to this page.
        /// </summary>
        private string parentTabUri = "";

        private bool signInPageHit = false;

        /// <summary>
        /// Navigations to this exact address, like the start URI, keep the home button hidden.
        /// </summary>
        private string signInSchoolMenuUrl = "https://admin192c.dalvetra.com/sign-in/schools/";

        private bool _isConnectionLive = true;

        private string parentV2HomeUrl = "dalvetra.com/v2/parent";
        /// <summary>
        /// Only a change from false to true has an effect: it re-runs the connectivity check as if
        /// from the internet handler. Setting false, or setting the same value again, only stores
        /// the value.
        /// </summary>
        public bool IsConnectionLive
        {
            get => _isConnectionLive;
            set
            {
                if (_isConnectionLive != value)
                {
                    _isConnectionLive = value;

                    if (_isConnectionLive)
                    {
                        // Connection was restored
                        CheckNetworkConnectivity(true);
                    }
                }
            }
        }


        /// <summary>
        /// Starts as Unknown, so read and write messages are ignored until a bleConnect message or
        /// a matching classic write picks a protocol.
        /// </summary>
        private BluetoothProtocol bluetoothProtocol = BluetoothProtocol.Unknown;
        private enum BluetoothProtocol
        {
            Classic,
            BLE,
            Unknown
        }

        /// <summary>
        /// The category of the most recent navigation start, read by CheckNetworkConnectivity to
        /// decide whether to go back after the connection returns.
        /// </summary>
        private Domains mostRecentDomain = Domains.errorInvalidDomain;
        /// <summary>
        /// Result type of UriDomainType. The order of the checks there, not the order here, decides
        /// which category a URI gets when several lists match.
        /// </summary>
        private enum Domains
        {
            internalDomains,
            internalDomainsWithHomeButton,
            blockDomains,
            signOutSuffix,
            gkv,
            unknownOpenExternally,
            errorInvalidDomain
        }



        /// <summary>
        /// Queried fresh on each read. A null profile, meaning no connection, counts as off, as
        /// does any level short of full internet access such as local-only or captive portal.
        /// </summary>
        public bool IsInternetOn
        {
            get
            {
                ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
                return connectionProfile != null && connectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
            }
        }


        #endregion


        #region COMMAND BUTTONS

        public IAsyncRelayCommand CheckForUpdatesClickCommand { get; }

        public IRelayCommand TryAgainClickCommand { get; }

        public IRelayCommand TabToolbarBackButtonClickCommand { get; }

        public IRelayCommand WindowTitleBarBackBtnClickCommand { get; }

        public IRelayCommand WindowTitleBarRefreshBtnClickCommand { get; }

        public IRelayCommand WindowTitleBarHomeBtnClickCommand { get; }


        #endregion
        public MainWindowViewModel()
        {
            // GetRequiredService throws if a service is not registered, so every service except
            // DispatcherSrv must be registered before this view model is created.
            AppSettingsSrv = Ioc.Default.GetRequiredService<AppSettingsService>();

            BluetoothLESrv = Ioc.Default.GetRequiredService<BluetoothLEService>();

            BluetoothClassicSrv = Ioc.Default.GetRequiredService<BluetoothClassicService>();

            CommandSrv = Ioc.Default.GetRequiredService<CommandService>();

            // GetService returns null when the service is missing; the null-forgiving operator
            // only silences the compiler, so a missing dispatcher shows up later in
            // CheckNetworkConnectivity.
            DispatcherSrv = Ioc.Default.GetService<DispatcherService>()!;

            EasyStudentSrv = Ioc.Default.GetRequiredService<EasyStudentSignInService>();

            EventHandlerSrv = Ioc.Default.GetRequiredService<EventHandlerService>();

            LightDarkModeSrv = Ioc.Default.GetRequiredService<SylaVex.Services.LightDarkModeService>();

            AppWindowSrv = Ioc.Default.GetRequiredService<AppWindowService>();

            WebViewSrv = Ioc.Default.GetRequiredService<WebViewService>();


            // NetworkStatusChanged is raised off the UI thread, which is why the handler's UI work
            // goes through CheckNetworkConnectivity and its dispatcher.
            NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;


            CheckForUpdatesClickCommand = new AsyncRelayCommand(async () =>
            {
                // The IsBusy guard drops clicks while an update check is already running.
                if (IsNotBusy)
                {
                    IsBusy = true;

                    (double? webProgressBarValue, bool? webProgressBarIsIndeterminate) = await CommandSrv.CheckForUpdatesClick();

                    // Both values must be present before either is applied, so a partial result
                    // leaves the progress bar untouched.
                    if (webProgressBarValue != null && webProgressBarIsIndeterminate != null)
                    {
                        WebProgressBarValue = (double)webProgressBarValue;
                        WebProgressBarIsIndeterminate = (bool)webProgressBarIsIndeterminate;
                    }

                    IsBusy = false;
                }
            });


            TryAgainClickCommand = new RelayCommand(() =>
            {
                CheckNetworkConnectivity(true);
            });


            TabToolbarBackButtonClickCommand = new RelayCommand(() =>
            {
                GoBack();
            });


            WindowTitleBarBackBtnClickCommand = new RelayCommand(() =>
            {
                GoBack();
            });


            WindowTitleBarRefreshBtnClickCommand = new RelayCommand(() =>
            {
                WebViewSrv.RefreshWebPage();
            });


            WindowTitleBarHomeBtnClickCommand = new RelayCommand(() =>
            {
                // Passes the history list itself, so the service works on the same list that
                // GoBack and AddBackHistory use.
                WebViewSrv.ReturnHome(backHistory);
            });
        }




        /// <summary>
        /// Called once the window exists. In assigned access mode it shows the banner, turns off
        /// gkv links, hooks lock-screen unlocking and battery reports, and keeps the settings
        /// button unless HideSettings is set. Outside that mode it enables gkv and always hides the
        /// settings button.
        /// </summary>
        public void InitializeMainWindowComplete()
        {
            if (AppSettingsSrv.IsAssignedAccessEnabled())
            {
                BannerBarVisiblity = Visibility.Visible;

                AppSettingsSrv.IsGkvSupported = false;

                var lockHost = LockApplicationHost.GetForCurrentView();
                if (lockHost != null)
                {
                    lockHost.Unlocking += AppSettingsSrv.LockHost_Unlocking;
                }

                Battery.AggregateBattery.ReportUpdated += EventHandlerSrv.AggregateBatteryOnReportUpdated;
                // Calls the handler once by hand with null arguments so the battery state is shown
                // immediately rather than after the first report change.
                EventHandlerSrv.AggregateBatteryOnReportUpdated(Battery.AggregateBattery, null);

                // only show settings if NOT explicitly configured to do so
                if (AppSettingsSrv.GetSettings("HideSettings").Length != 0)
                {
                    SettingsButtonVisibility = Visibility.Collapsed;
                }

                AppSettingsSrv.SettingsUnlockRetry();
            }
            else
            {
                AppSettingsSrv.IsGkvSupported = true;
                SettingsButtonVisibility = Visibility.Collapsed;
            }
            // Runs in both modes, after IsGkvSupported is set.
            AppSettingsSrv.UpdateRemoteSettings();

            // When the runtime is missing, the install error replaces the connection error.
            // Otherwise the view loads about:blank, which AddBackHistory never records, until
            // WebView2InitializedCommand navigates to the start page.
            if (!WebViewSrv.IsWebView2Installed())
            {
                WebView2InstallErrorVisiblity = Visibility.Visible;
                ConnectionErrorGridVisiblity = Visibility.Collapsed;

                WebViewSrv.InstallWebView2();
            }
            else
            {
                WebViewSrv.SetWebView2Source("about:blank");
            }
        }




        #region INTERNET
        /// <summary>
        /// An empty history means no page has been recorded yet, so there is nothing to reload.
        /// Losing the connection is not handled here; it is noticed at the next navigation
        /// completion.
        /// </summary>
        private void NetworkInformation_NetworkStatusChanged(object sender)
        {
            // If already sitting on the website, do nothing because internet handler will automatically load the black webview
            if (backHistory.Count == 0)
            {
                return;
            }

            if (IsInternetOn)
            {
                CheckNetworkConnectivity(true);
            }
        }





        /// <summary>
        /// Returns true only when the URI was pushed. Example: with history [A, B], a new B is the
        /// current page and is skipped, while a new A matches the second-to-last entry, so B is
        /// popped and the history becomes [A]. This treats a move back to the previous page as a
        /// back step instead of growing the stack.
        /// </summary>
        private bool AddBackHistory(string uri)
        {
            if (uri == "about:blank")
            {
                return false;
            }


            // Also stops the duplicate push when GoBack navigates to the last entry and
            // SourceChanged and NavigationCompleted both report that URI.
            if (backHistory.Count >= 1 && backHistory.Last() == uri)
            {
                return false;
            }

            // Don't add duplicated uri at two last positions
            if (backHistory.Count >= 2 && backHistory[backHistory.Count - 2] == uri)
            {
                backHistory.RemoveAt(backHistory.Count - 1);
                return false;
            }

            // When a Lilac Problem appears, don't add return hashed previews to our backHistory
            List<string> drawerOnlyFieldsString = AppSettingsSrv.GetLilacProblemPreview();
            bool shouldAdd = true;
            foreach (string str in drawerOnlyFieldsString)
            {
                if (uri.Contains(str) && uri.Last() == '#')
                {
                    shouldAdd = false;
                }
            }
            if (!shouldAdd)
            {
                return false;
            }


            backHistory.Add(uri);

            return true;
        }


        /// <summary>
        /// Pops the current page and navigates to the entry below it. Example: [Home, P1, P2]
        /// becomes [Home, P1] and P1 loads, and AddBackHistory then ignores P1 because it is
        /// already last. If the pop empties the stack, the user is signed out.
        /// </summary>
        private void GoBack()
        {
            if (backHistory.Count > 0)
            {
                backHistory.RemoveAt(backHistory.Count - 1);
            }
            if (backHistory.Count > 0)
            {
                WebViewSrv.SetWebView2Source(backHistory.Last());

                // Returning to the page that opened the popup tab closes the tab state, so a later
                // popup records a new parent.
                if (backHistory.Last() == parentTabUri)
                {
                    TabToolbarVisiblity = Visibility.Collapsed;
                    parentTabUri = "";
                }
            }
            else
            {
                SignOut();
            }
        }




        /// <summary>
        /// Checks run in a fixed order: missing remote-settings fields allow everything with a home
        /// button, then sign-out, gkv scheme, block list, home-button list and internal list. The
        /// first match wins, so a URL on both the block list and the internal list is blocked.
        /// </summary>
        private async Task<Domains> UriDomainType(string uri)
        {
            try
            {
                if (!AppSettingsSrv.DoesCachedRemoteSettingsContainAllFields())
                {
                    return Domains.internalDomainsWithHomeButton;
                }


                // new Uri throws on a malformed address; the catch below turns that into
                // errorInvalidDomain, which cancels the navigation.
                if (ShouldSignOut(new Uri(uri)))
                {
                    return Domains.signOutSuffix;
                }
                if (uri.ToLower().StartsWith("gkv://"))
                {
                    return Domains.gkv;
                }
                if (ShouldBlock(new Uri(uri)))
                {
                    return Domains.blockDomains;
                }
                if (ShouldOpenInternalWithHomeButton(new Uri(uri)))
                {
                    return Domains.internalDomainsWithHomeButton;
                }
                if (ShouldOpenInternal(new Uri(uri)))
                {
                    return Domains.internalDomains;
                }
            }
            catch
            {
                return Domains.errorInvalidDomain;
            }
            // The method never really suspends, so the awaiting handler continues synchronously
            // and can still set args.Cancel before returning to WebView2.
            await Task.CompletedTask;
            return Domains.unknownOpenExternally;
        }


        /// <summary>
        /// Returns if the remote settings indicate the webview should navigate back to the sign in page.
        /// </summary>
        private bool ShouldSignOut(Uri uriVal)
        {
            string uriStr = uriVal.ToString();
            JsonObject cachedRemoteSettingsJsonObject = AppSettingsSrv.CachedRemoteSettingsToJsonObj();

            JsonArray signOutSuffixes = new JsonArray();
            if (cachedRemoteSettingsJsonObject.ContainsKey("signOutSuffix"))
            {
                signOutSuffixes = cachedRemoteSettingsJsonObject.GetNamedArray("signOutSuffix");
            }

            if (signOutSuffixes.Count() == 0)
            {
                return uriStr.EndsWith("dalvetra.com/") || uriStr.EndsWith("signin.dalvetra.com/SignIn/index.html") || uriStr.Contains("https://signin.dalvetra.com/sign-in/student") || uriStr.Contains("https://testserv4.dalvetra.com/sign-in/student");
            }

            foreach (var suffixJson in signOutSuffixes)
            {
                string suffixStr = suffixJson.GetString();
                if (uriStr.EndsWith(suffixStr))
                {
                    return true;
                }
                // This exact-address test does not depend on the suffix being checked, so it gives
                // the same answer on every pass of the loop.
                if (uriStr == "https://signin.dalvetra.com/sign-in/student")
                {
                    return true;
                }
            }

            if (uriStr == "https://www.dalvetra.com/" || uriStr == "https://signin.dalvetra.com/sign-in/student/" || uriStr == "https://testserv4.dalvetra.com/sign-in/student")
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Resets the popup tab and banner state and navigates to StartUri. backHistory is left as
        /// it is. The install error is shown instead of navigating when the runtime is missing.
        /// </summary>
        private void SignOut()
        {
            TabToolbarVisiblity = Visibility.Collapsed;
            BannerBarVisiblity = AppSettingsSrv.IsAssignedAccessEnabled() ? Visibility.Visible : Visibility.Collapsed;
            parentTabUri = "";


            if (!WebViewSrv.IsWebView2Installed())
            {
                WebView2InstallErrorVisiblity = Visibility.Visible;
                ConnectionErrorGridVisiblity = Visibility.Collapsed;
            }
            else
            {
                WebViewSrv.SetWebView2Source(WebViewSrv.StartUri);
            }
        }


        /// <summary>
        /// Runs the bundled executable from the app folder with the URI as its single argument;
        /// ArgumentList does the quoting. It waits for the process to exit before disposing it. Any
        /// failure, such as a missing file, shows a message box. As async void, it does not hold up
        /// the navigation handler that calls it.
        /// </summary>
        private async void OpenGkvLink(string uri)
        {
            try
            {
                string exePath = System.IO.Path.Combine(AppContext.BaseDirectory, "SylaZaUwp\\SylaZaVault.exe");
                using Process myProcess = new Process
                {
                    StartInfo = { FileName = exePath, ArgumentList = { uri }, UseShellExecute = false, CreateNoWindow = false }
                };
                myProcess.Start();
                await myProcess.WaitForExitAsync();
            }
            catch (Exception)
            {
                MessageBoxUtil.MessageBox("Open Link", "There was an error while opening the link.");
            }
        }


        /// <summary>
        /// Returns if the remote settings indicate the webview should not allow this uri.
        /// </summary>
        private bool ShouldBlock(Uri uri)
        {
            // A missing blockDomains key and an empty list both block nothing.
            JsonObject cachedRemoteSettingsJsonObject = AppSettingsSrv.CachedRemoteSettingsToJsonObj();

            if (!cachedRemoteSettingsJsonObject.ContainsKey("blockDomains"))
            {
                return false;
            }

            JsonArray blockDomains = cachedRemoteSettingsJsonObject.GetNamedArray("blockDomains");

            if (blockDomains.Count() == 0)
            {
                return false;
            }


            string uriStr = uri.Host.ToLower();
            foreach (var domainJson in blockDomains)
            {
                string domStr = domainJson.GetString();
                if (domStr == uriStr)
                {
                    return true;
                }
                else
                {
                    if (domStr.Length < uriStr.Length)
                    {
                        domStr = "." + domStr;
                    }
                    if (uriStr.EndsWith(domStr))
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Returns if the remote settings indicate the webview should allow this uri.
        /// </summary>
        private bool ShouldOpenInternal(Uri uri)
        {
            JsonObject cachedRemoteSettingsJsonObject = AppSettingsSrv.CachedRemoteSettingsToJsonObj();

            if (!cachedRemoteSettingsJsonObject.ContainsKey("internalDomains"))
            {
                return true;
            }

            JsonArray internalDomains = cachedRemoteSettingsJsonObject.GetNamedArray("internalDomains");

            if (internalDomains.Count() == 0)
            {
                return false;
            }


            string uriStr = uri.Host.ToLower();
            foreach (var domainJson in internalDomains)
            {
                string domStr = domainJson.GetString();
                if (domStr == uriStr)
                {
                    return true;
                }
                else
                {
                    if (domStr.Length < uriStr.Length)
                    {
                        domStr = "." + domStr;
                    }
                    if (uriStr.EndsWith(domStr))
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Unlike the two host checks, this one matches any substring of the full URI, including
        /// path and query.
        /// </summary>
        private bool ShouldOpenInternalWithHomeButton(Uri uri)
        {
            JsonObject cachedRemoteSettingsJsonObject = AppSettingsSrv.CachedRemoteSettingsToJsonObj();

            if (!cachedRemoteSettingsJsonObject.ContainsKey("internalDomainsWithHomeButton"))
            {
                return false;
            }

            JsonArray internalDomainsWithHomeButton = cachedRemoteSettingsJsonObject.GetNamedArray("internalDomainsWithHomeButton");

            if (internalDomainsWithHomeButton.Count() == 0)
            {
                return false;
            }


            foreach (var domainJson in internalDomainsWithHomeButton)
            {
                if (uri.ToString().Contains(domainJson.GetString()))
                {
                    return true;
                }
            }

            return false;
        }






        /// <summary>
        /// Builds the script injected into every document. It starts with a shim that makes
        /// window.external.notify forward strings through window.chrome.webview.postMessage, where
        /// WebView2WebMessageReceived receives them. It also stops drag and drop inside the page.
        /// After that comes the service-built script, which receives app details and callbacks for
        /// settings, easy sign-in storage and the banner and tab toolbar visibility.
        /// </summary>
        private async Task<string> WebView2_StartupJavaScript()
        {
            string startupJavaScriptMessage = await WebViewSrv.StartupJavaScript(AppSettingsSrv.AppVersion, AppSettingsSrv.AppName, AppSettingsSrv.IsAssignedAccessEnabled(), AppSettingsSrv.IsGkvSupported, AppSettingsSrv.SylazaSignIn10_3_3, AppSettingsSrv.GetSettings, AppSettingsSrv.SetSettings, EasyStudentSrv.AddEasySignInInfoAsync, EasyStudentSrv.FindEasySignInInfoAsync, EasyStudentSrv.AddLastUserSignInInfoAsync, EasyStudentSrv.FindLastSignedUserAsync, visibility => BannerBarVisiblity = visibility, visibility => TabToolbarVisiblity = visibility);
            string toReturn = @"window.external={notify:function(str){ window.chrome.webview.postMessage(str); console.log(""Message sent to WinUI3: "" + str); }};
                document.addEventListener('dragstart', function(e) {
                    e.preventDefault();
                });
                document.addEventListener('drop', function(e) {
                    e.preventDefault();
                });
            " + startupJavaScriptMessage;
            return toReturn;
        }


        /// <summary>
        /// Measures connectivity on the calling thread, then applies all UI changes on the
        /// dispatcher so it can be called from network events. calledFromInternetHandler is false
        /// only from NavigationCompleted, which keeps page loads from triggering GoBack.
        /// </summary>
        private void CheckNetworkConnectivity(bool calledFromInternetHandler)
        {
            ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            bool isConnected = connectionProfile != null && connectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;


            DispatcherSrv.TryEnqueue(() =>
            {
                if (isConnected)
                {
                    // Captured before the grid is collapsed, so the check further down knows
                    // whether the app is coming back from the offline state.
                    Visibility connectionErrorGridVisiblityCopy = ConnectionErrorGridVisiblity;
                    ConnectionErrorGridVisiblity = Visibility.Collapsed;
                    WebView2Visibility = Visibility.Visible;
                    WebView2InstallErrorVisiblity = Visibility.Collapsed;
                    if (wasBackBtnHidden)
                    {
                        WindowTitleBarBackBtnVisibility = Visibility.Visible;
                        wasBackBtnHidden = false;
                    }
                    if (wasRefreshBtnHidden)
                    {
                        WindowTitleBarRefreshBtnVisibility = Visibility.Visible;
                        wasRefreshBtnHidden = false;
                    }
                    // The home button is restored only if the current page is neither the start
                    // page nor the school menu, the same rule NavigationStarting uses.
                    if (wasHomeBtnHidden && WebViewSrv.GetWebView2SourceAbsoluteUri() != WebViewSrv.StartUri.ToString() && WebViewSrv.GetWebView2SourceAbsoluteUri() != signInSchoolMenuUrl)
                    {
                        WindowTitleBarHomeBtnVisibility = Visibility.Visible;
                        wasHomeBtnHidden = false;
                    }


                    // Pops the top history entry and loads the one below it when the error grid
                    // was showing, the last navigation was internal and the call came from a
                    // network event or the retry button.
                    if ((connectionErrorGridVisiblityCopy == Visibility.Visible && (mostRecentDomain == Domains.internalDomains || mostRecentDomain == Domains.internalDomainsWithHomeButton)) && calledFromInternetHandler)
                    {
                        GoBack();
                    }
                }
                else
                {
                    WebView2Visibility = Visibility.Collapsed;
                    WebView2InstallErrorVisiblity = Visibility.Collapsed;
                    ConnectionErrorGridVisiblity = Visibility.Visible;


                    // Only buttons that were visible are collapsed and flagged, so buttons hidden
                    // for other reasons stay hidden when the connection returns.
                    if (WindowTitleBarBackBtnVisibility == Visibility.Visible)
                    {
                        WindowTitleBarBackBtnVisibility = Visibility.Collapsed;
                        wasBackBtnHidden = true;
                    }
                    if (WindowTitleBarRefreshBtnVisibility == Visibility.Visible)
                    {
                        WindowTitleBarRefreshBtnVisibility = Visibility.Collapsed;
                        wasRefreshBtnHidden = true;
                    }
                    if (WindowTitleBarHomeBtnVisibility == Visibility.Visible)
                    {
                        WindowTitleBarHomeBtnVisibility = Visibility.Collapsed;
                        wasHomeBtnHidden = true;
                    }
                }
            });
        }


        #endregion

        #region WEBVIEW

        /// <summary>
        /// Runs once the WebView2 control is ready. Handlers are attached and the startup script is
        /// registered before SignOut starts the first real navigation, so the start page is
        /// classified and gets the script. The script ID is kept so NavigationCompleted can replace
        /// the script later.
        /// </summary>
        [RelayCommand]
        public async Task WebView2InitializedCommand()
        {
            await WebViewSrv.SetCoreWebView2Settings();
            WebViewSrv.AttachCoreWebView2EventHandlers(WebViewSrv.CoreWebView2_PermissionRequested, CoreWebView2_NavigationStarting, CoreWebView2_NavigationCompleted, CoreWebView2_NewWindowRequested, CoreWebView2_WindowCloseRequested, CoreWebView2_SourceChanged, WebView2WebMessageReceived);

            string toExecuteOnDocumentCreated = await WebView2_StartupJavaScript();

            string startupScriptID = await WebViewSrv.WebView2AddScriptToExecuteOnDocumentCreatedAsync(toExecuteOnDocumentCreated);
            WebViewSrv.StartupScriptID = startupScriptID;


            SignOut();
        }




        /// <summary>
        /// A page calling window.close acts like the back button; with one page left in the
        /// history, that means sign-out.
        /// </summary>
        private void CoreWebView2_WindowCloseRequested(CoreWebView2 sender, object args)
        {
            GoBack();
        }


        private bool IsUriSignInPage(string uri)
        {
            return (uri.Contains("sign") && uri.Contains("in")) || uri.Contains("dalvetra.com/app");
        }

        /// <summary>
        /// Updates the home button region when URL encounters
        /// homeDomains array from remote settings
        /// 
        /// Resets the home button url when URL encounters signInSchoolsRegex
        /// from remote settings
        /// </summary>
        /// <param name="currentUrl">current webview2 url</param>
        public void UpdateHomeButtonUrl(string currentUrl)
        {
            try
            {
                bool isCurrentUrlSchoolSelect = currentUrl.EndsWith(WebViewSrv.parentTeacherSchoolSelectUrl);
                bool isCurrentUrlHome = currentUrl.Equals(WebViewSrv.StartUri.ToString());
                string parentAuthenConfirmSignIn = WebViewSrv.parentTeacherSchoolSelectUrl.Remove(WebViewSrv.parentTeacherSchoolSelectUrl.Length - 1);
                bool isCurrentUrlParentAuthenticatedConfirm = currentUrl.EndsWith(parentAuthenConfirmSignIn);
                bool isCurrentUrlParentAuthenticatedConfirm2 = currentUrl.Contains(parentAuthenConfirmSignIn); //927
                if (isCurrentUrlSchoolSelect || isCurrentUrlHome || isCurrentUrlParentAuthenticatedConfirm || isCurrentUrlParentAuthenticatedConfirm2)
                {
                    WebViewSrv.homeUrl = "";
                    WindowTitleBarHomeBtnVisibility = Visibility.Collapsed;
                    return;
                }
                // GetNamedArray throws when homeDomains is missing; the empty catch then leaves
                // homeUrl unchanged.
                var regexJa = AppSettingsSrv.RemoteSettingsCache.GetNamedArray("homeDomains");
                regexJa.Add(JsonValue.CreateStringValue(parentV2HomeUrl));

                foreach (var regexJson in regexJa)
                {
                    if (currentUrl.Contains(regexJson.GetString()))
                    {
                        if (Regex.IsMatch(currentUrl, @"dalvetra\.com/student/\d+$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/student/\d+/$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/student$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/student/$"))
                        {
                            WebViewSrv.homeUrl = currentUrl;
                            // continue skips the remaining tests for this entry, but later entries
                            // can still set homeUrl again.
                            continue;
                        }
                    }
                    if (currentUrl.Contains(regexJson.GetString()))
                    {
                        if (Regex.IsMatch(currentUrl, @"dalvetra\.com/teacher$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/teacher/$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/teacher/dashboard$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/teacher/dashboard/$"))
                        {
                            WebViewSrv.homeUrl = currentUrl;
                            continue;
                        }
                    }
                    if (currentUrl.Contains(regexJson.GetString()))
                    {
                        if (Regex.IsMatch(currentUrl, @"dalvetra\.com/parent/\d+$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/parent/\d+/$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/v2/parent/\d+$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/v2/parent/\d+/$")) //927
                        {
                            WebViewSrv.homeUrl = currentUrl;
                            continue;
                        }
                    }
                    if (currentUrl.Contains(regexJson.GetString()) && WebViewSrv.homeUrl.Contains("dalvetra.com/teacher"))
                    {
                        if (Regex.IsMatch(currentUrl, @"dalvetra\.com/StartUp/teacher_console\.html$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/StartUp/teacher_console$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/StartUp/teacher_console/$"))
                        {
                            WebViewSrv.homeUrl = currentUrl;
                            continue;
                        }
                    }
                    if (currentUrl.Contains(regexJson.GetString()) && WebViewSrv.homeUrl.Contains("dalvetra.com/teacher"))
                    {
                        if (Regex.IsMatch(currentUrl, @"dalvetra\.com/TeacherTools/desk\.html$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/TeacherTools/desk$") || Regex.IsMatch(currentUrl, @"dalvetra\.com/TeacherTools/desk/$"))
                        {
                            WebViewSrv.homeUrl = currentUrl;
                            continue;
                        }
                    }
                    if (currentUrl.Contains(regexJson.GetString()) && WebViewSrv.homeUrl.Equals(""))
                    {
                        WebViewSrv.homeUrl = currentUrl;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on every source change, including in-page changes, so history and home URL stay
        /// current even when no full navigation completes.
        /// </summary>
        private void CoreWebView2_SourceChanged(CoreWebView2 sender, CoreWebView2SourceChangedEventArgs args)
        {
            AddBackHistory(WebViewSrv.GetWebView2SourceAbsoluteUri());
            UpdateHomeButtonUrl(sender.Source);
            AppWindowSrv.SetRegionsForCustomTitleBar();
        }

        /// <summary>
        /// Ignores anything that is not a JSON string carrying a func field; all exceptions are
        /// swallowed. The protocol is chosen first: bleConnect selects BLE, and a write whose buf
        /// holds any of the markers in the comment below selects classic and drops the BLE link.
        /// JavaScriptNotify then gets the first chance to handle the message, and anything it
        /// returns true for stops here.
        /// </summary>
        public async void WebView2WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                if (JsonObject.TryParse(e.TryGetWebMessageAsString(), out JsonObject jo))
                {
                    if (jo.ContainsKey("func"))
                    {
                        string func = jo.GetNamedString("func");

                        if (func == "bleConnect")
                        {
                            bluetoothProtocol = BluetoothProtocol.BLE;
                        }
                        else if (func == "write")
                        {
                            // R0:0 || R2:0 || R4:0 || R6:0 || R8:0
                            if (jo.GetNamedString("buf").Contains("R0:0") || jo.GetNamedString("buf").Contains("R2:0") || jo.GetNamedString("buf").Contains("R4:0") || jo.GetNamedString("buf").Contains("R6:0") || jo.GetNamedString("buf").Contains("R8:0"))
                            {
                                bluetoothProtocol = BluetoothProtocol.Classic;

                                BluetoothLESrv.DisconnectBleRobot();
                            }
                        }

                        // Runs after the protocol update, so a message handled here can still
                        // switch the protocol.
                        if (WebViewSrv.JavaScriptNotify(func, jo))
                        {
                            return;
                        }


                        if (func == "connect")
                        {
                            // Each callback calls the page's handler with 1 or 0 and then sets it
                            // to null, so one page callback answers one request only.
                            BluetoothClassicSrv.ConnectBotClassic(jo.GetNamedString("btName"), async (bool connectCompletedSuccess) =>
                            {
                                await WebViewSrv.InvokeJavaScript($"if(serialPort.onConnect)serialPort.onConnect({(connectCompletedSuccess ? 1 : 0)});serialPort.onConnect=null");
                            });
                        }
                        else if (func == "bleConnect")
                        {
                            BluetoothLESrv.ConnectBotBLE(jo.GetNamedObject("config"), async (bool bleConnectCompletedSuccess) =>
                            {
                                await WebViewSrv.InvokeJavaScript($"if(serialPort.bleConfig&&serialPort.bleConfig.onDone){{ var onDone=serialPort.bleConfig.onDone;serialPort.bleConfig.onDone=null;onDone({(bleConnectCompletedSuccess ? 1 : 0)}) }}");
                            });
                        }
                        else if (func == "read" && bluetoothProtocol == BluetoothProtocol.Classic)
                        {
                            BluetoothClassicSrv.ReadBotClassic(async (string robotSerialData) =>
                            {
                                await WebViewSrv.InvokeJavaScript($"if(serialPort.onRead)serialPort.onRead({robotSerialData});serialPort.onRead=null");
                            });
                        }
                        else if (func == "read" && bluetoothProtocol == BluetoothProtocol.BLE)
                        {
                            BluetoothLESrv.ReadBotBLE(async (string robotSerialData) =>
                            {
                                await WebViewSrv.InvokeJavaScript($"if(serialPort.onRead)serialPort.onRead({robotSerialData});serialPort.onRead=null");
                            });
                        }
                        else if (func == "write" && bluetoothProtocol == BluetoothProtocol.Classic)
                        {
                            BluetoothClassicSrv.WriteBotClassic(jo.GetNamedString("buf"), async (writeCompletedSuccess, disconnectStatus) =>
                            {
                                await WebViewSrv.InvokeJavaScript($"if(serialPort.onWrite)serialPort.onWrite({(writeCompletedSuccess ? 1 : 0)});serialPort.onWrite=null");
                            });
                        }
                        else if (func == "write" && bluetoothProtocol == BluetoothProtocol.BLE)
                        {
                            BluetoothLESrv.WriteBotBLE(jo.GetNamedString("buf"), async (writeCompletedSuccess, disconnectStatus) =>
                            {
                                await WebViewSrv.InvokeJavaScript($"if(serialPort.onWrite)serialPort.onWrite({(writeCompletedSuccess ? 1 : 0)});serialPort.onWrite=null");
                            });
                        }
                        else if (func == "print")
                        {
                            // Not implemented
                        }
                        else if (func == "close")
                        {
                            GoBack();
                        }
                    }
                }
            }
            catch (Exception) { }
        }



        /// <summary>
        /// Classifies the target and records it in mostRecentDomain before any cancel. Sign-out,
        /// gkv, blocked, invalid and unknown targets are all cancelled. Unknown targets go to the
        /// default browser instead, and internal targets only update the home button.
        /// </summary>
        private async void CoreWebView2_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            Domains urlDomainType = await UriDomainType(args.Uri);
            mostRecentDomain = urlDomainType;

            switch (urlDomainType)
            {
                case Domains.signOutSuffix:
                    SignOut();
                    args.Cancel = true;
                    break;
                case Domains.gkv:
                    OpenGkvLink(args.Uri);
                    args.Cancel = true;
                    break;
                case Domains.blockDomains:
                    args.Cancel = true;
                    break;
                case Domains.internalDomains:
                    // The start page and the school menu never show the home button, even though
                    // they are internal.
                    if (args.Uri != WebViewSrv.StartUri.ToString() && args.Uri != signInSchoolMenuUrl)
                    {
                        WindowTitleBarHomeBtnEnabled = true;
                        WindowTitleBarHomeBtnVisibility = Visibility.Visible;
                    }
                    else
                    {
                        WindowTitleBarHomeBtnEnabled = false;
                        WindowTitleBarHomeBtnVisibility = Visibility.Collapsed;
                    }
                    break;
                case Domains.internalDomainsWithHomeButton:
                    if (args.Uri != WebViewSrv.StartUri.ToString() && args.Uri != signInSchoolMenuUrl)
                    {
                        WindowTitleBarHomeBtnEnabled = true;
                        WindowTitleBarHomeBtnVisibility = Visibility.Visible;
                    }
                    else
                    {
                        WindowTitleBarHomeBtnEnabled = false;
                        WindowTitleBarHomeBtnVisibility = Visibility.Collapsed;
                    }
                    break;
                case Domains.errorInvalidDomain:
                    args.Cancel = true;
                    break;
                case Domains.unknownOpenExternally:
                    args.Cancel = true;
                    // Cancel is set before this await, because once the handler yields WebView2
                    // has already read the args.
                    await Windows.System.Launcher.LaunchUriAsync(new System.Uri(args.Uri));
                    break;
            }

            return;
        }

        /// <summary>
        /// Hides the progress bar and re-checks connectivity without allowing GoBack. Successful
        /// loads, and those cancelled or aborted, push history and take focus. A redirected popup
        /// then gets the startup script run in the current document, and its registered copy is
        /// swapped for a new one with the stored ID updated.
        /// </summary>
        private async void CoreWebView2_NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            CheckNetworkConnectivity(false);

            WebProgressBarVisibility = Visibility.Collapsed;


            // In assigned access mode the web view is shown after every completion, including
            // failed ones.
            if (AppSettingsSrv.IsAssignedAccessEnabled())
            {
                WebView2Visibility = Visibility.Visible;
            }
            if (args.IsSuccess || args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled || args.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted)
            {
                bool pushSuccess = AddBackHistory(WebViewSrv.GetWebView2SourceAbsoluteUri());



                WebViewSrv.SetWebView2Focus(FocusState.Programmatic);



                if (pushSuccess)
                {
                    WebView2Visibility = Visibility.Visible;
                }
                if (isNewWindowOpened)
                {
                    isNewWindowOpened = false;
                    // Runs the script now because this document was created before the flag was
                    // consumed; the swap after it keeps exactly one registered copy.
                    await WebViewSrv.InvokeJavaScript(await WebView2_StartupJavaScript());
                    WebViewSrv.WebView2RemoveScriptToExecuteOnDocumentCreated(WebViewSrv.StartupScriptID);

                    WebViewSrv.StartupScriptID = await WebViewSrv.WebView2AddScriptToExecuteOnDocumentCreatedAsync(await WebView2_StartupJavaScript());
                }
            }


            // IMPORTANT: CALL THIS AT THE END
            AppWindowSrv.SetRegionsForCustomTitleBar();
        }


        /// <summary>
        /// Popups are never opened as separate windows. Popups whose URI contains a
        /// GetLilacProblemPreview string or sciencelive load in this same web view with
        /// isNewWindowOpened set, and those early returns leave Handled unset. Any other popup
        /// replaces the current page and, in assigned access mode, shows the tab toolbar.
        /// parentTabUri records the page it came from, if no parent is recorded yet.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            try
            {
                List<string> drawerOnlyFieldsString = AppSettingsSrv.GetLilacProblemPreview();
                foreach (string str in drawerOnlyFieldsString)
                {
                    if (args.Uri.Contains(str))
                    {
                        isNewWindowOpened = true;
                        args.NewWindow = sender; // If any first field string in drawerOnlyFieldStrings is part of the URL, open this window.open event within the same webview, BECAUSE of CoreWebView2_NavigationCompleted and WebView2_StartupJavaScript function
                        return;
                    }
                }

                if (parentTabUri.Length == 0)
                {
                    parentTabUri = WebViewSrv.GetWebView2SourceAbsoluteUri();
                }


                // Science tutors + applets
                if (args.Uri.Contains("sciencelive"))
                {
                    isNewWindowOpened = true;
                    args.NewWindow = sender;
                    return;
                }

                // new Uri throws on a malformed target; the catch swallows it, and Handled is
                // still set so no window opens.
                WebViewSrv.SetWebView2Source(new Uri(args.Uri));
                if (AppSettingsSrv.IsAssignedAccessEnabled())
                {
                    TabToolbarVisiblity = Visibility.Visible;
                }
            }
            catch (Exception) { }

            args.Handled = true;
        }


        #endregion

    }
}
