/*
 * Wraps one WinUI WebView2 control for the main window. SetWebView2 stores the control and window,
 * SetCoreWebView2Settings creates the browser core, applies settings and opens StartUri, and only
 * then can AttachCoreWebView2EventHandlers wire handlers, since it reads the core. Navigation,
 * reload and script calls are posted to the control's dispatcher queue, so they can be made from
 * other threads. Camera and microphone requests are answered through a yes/no dialog.
 * StartupJavaScript builds a script defining window.app and bridge functions whose messages come
 * back through JavaScriptNotify to callbacks stored in jsCallbacks.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

using Dalvetra.Utilities;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics.Printing;
using Windows.Security.Cryptography.Certificates;
using Windows.Services.Store;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using WinRT.Interop;

namespace Dalvetra.Services
{
    /// <summary>
    /// Holds no state but the control, its window and the cached bridge script, so one instance
    /// serves one web view.
    /// </summary>
    public class WebViewService
    {

        /// <summary>
        /// Null until SetWebView2 runs. Most members check for null and return a default, but the
        /// dispatching ones read its DispatcherQueue first.
        /// </summary>
        private WebView2 DalvetraWebView2 { get; set; }
        private MainWindow DalvetraMainWindow { get; set; }

        #region Start

        /// <summary>
        /// Maps a JavaScript function name such as "app.navigationBar" to its native callback.
        /// AddJSFunction fills it and JavaScriptNotify reads it.
        /// </summary>
        private Dictionary<String, Action<JsonObject>> jsCallbacks = new();
        public String StartupScriptID = "";
        /// <summary>
        /// Caches the generated bridge script. Once non-empty, StartupJavaScript returns it
        /// unchanged.
        /// </summary>
        private String startupJS = "";
        /// <summary>
        /// Empty means no home page is known, and ReturnHome then falls back to the back history.
        /// </summary>
        public String homeUrl = "";

        /// <summary>
        /// Loaded as the first page at the end of SetCoreWebView2Settings.
        /// </summary>
        public Uri StartUri = new("https://signin.dalvetra.example/app/");
        public String parentTeacherSchoolSelectUrl = "dalvetra.example/sign-in/schools/";
        #endregion



        public WebViewService()
        {
        }

        /// <summary>
        /// Must be called before any method that dispatches or reads the core.
        /// </summary>
        public void SetWebView2(MainWindow mainWindow, WebView2 webView2Dalvetra)
        {

            DalvetraMainWindow = mainWindow;
            DalvetraWebView2 = webView2Dalvetra;
        }

        public Boolean IsWebView2Installed()
        {
            try
            {
                // This call throws when no WebView2 runtime is found. The catch turns that into
                // false.
                var ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return ver != "";
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or see failures, which are
        /// swallowed.
        /// </summary>
        public async void InstallWebView2()
        {

            try
            {



                // The full-trust launch is tried only where the contract exists. "Install" is
                // passed as the parameter group ID of the launch.
                if (ApiInformation.IsApiContractPresent("Windows.ApplicationModel.FullTrustAppContract", 1, 0))
                {
                    await FullTrustProcessLauncher.LaunchFullTrustProcessForCurrentAppAsync("Install");
                }

            }
            catch
            {
            }

        }

        public async void ClearCookies()
        {
            try
            {
                // Called with no argument, this clears all browsing data kinds of the profile, not
                // only cookies.
                await DalvetraWebView2.CoreWebView2.Profile.ClearBrowsingDataAsync();
            }
            catch (Exception)
            {
            }
        }




        public async Task SetCoreWebView2Settings()
        {

            if (DalvetraWebView2 != null)
            {

                // CoreWebView2 stays null until this completes, so every Settings access below
                // depends on it.
                await DalvetraWebView2.EnsureCoreWebView2Async();

                // Appends a marker to the existing user agent string rather than replacing it.
                DalvetraWebView2.CoreWebView2.Settings.UserAgent += " DalvetraWINUI";
                DalvetraWebView2.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                DalvetraWebView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                DalvetraWebView2.CoreWebView2.Settings.IsStatusBarEnabled = false;
                DalvetraWebView2.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                DalvetraWebView2.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                DalvetraWebView2.IsTabStop = false;


                DalvetraWebView2.CoreWebView2.Settings.AreDevToolsEnabled = false;

                // Navigation is started only after the settings above are applied, so the first
                // page loads with them.
                DalvetraWebView2.Source = StartUri;
            }
        }


        public void SetWebView2Visibility(Microsoft.UI.Xaml.Visibility visibility)
        {
            if (DalvetraWebView2 != null)
            {
                DalvetraWebView2.Visibility = visibility;
            }
        }

        public Boolean SetWebView2Focus(Microsoft.UI.Xaml.FocusState focusState)
        {

            if (DalvetraWebView2 != null)
            {
                return DalvetraWebView2.Focus(focusState);
            }
            return false;
        }

        public String GetWebView2SourceAbsoluteUri()
        {
            if (DalvetraWebView2 != null)
            {
                return DalvetraWebView2.Source.AbsoluteUri;
            }

            return String.Empty;
        }

        /// <summary>
        /// The string must be an absolute URI. It is parsed on the UI thread when the queued work
        /// runs, not at the call.
        /// </summary>
        public void SetWebView2Source(String uri)
        {
            DalvetraWebView2.DispatcherQueue.TryEnqueue(() =>
            {
                if (DalvetraWebView2 != null)
                {
                    DalvetraWebView2.Source = new Uri(uri);
                }
            });
        }

        public void RefreshWebPage()
        {
            DalvetraWebView2.DispatcherQueue.TryEnqueue(() =>
            {
                if (DalvetraWebView2 != null)
                {
                    DalvetraWebView2.Reload();
                }
            });
        }

        /// <summary>
        /// Returns the same list it was given, unchanged. Example: when homeUrl is empty and the
        /// history is ["a", "b", "c"], it navigates to "b". With fewer than two entries it does
        /// nothing.
        /// </summary>
        public List<String> ReturnHome(List<String> backHistory)
        {
            if (homeUrl != "")
            {
                // When both the home URL and the current page belong to the web app, the page
                // navigates itself; otherwise the whole web view loads homeUrl.
                bool shouldUseHomeApi = ShouldUseWindowDotHomeApi();

                if (shouldUseHomeApi)
                {
                    // The returned task is discarded, so the script runs without this method
                    // waiting for it.
                    _ = InvokeJavaScript("window.goHome()");
                }
                else
                {
                    SetWebView2Source(homeUrl);
                }
            }
            else
            {
                if (backHistory.Count >= 2)
                {
                    SetWebView2Source(backHistory[1]);
                }
            }

            return backHistory;
        }

        private bool ShouldUseWindowDotHomeApiOld()
        {
            var noParamsHomeUrl = homeUrl.Substring(0, homeUrl.Length - 1);
            if (homeUrl.Contains("dalvetra.example/student") || homeUrl.Contains("dalvetra.example/teacher") || homeUrl.Contains("dalvetra.example/parent") || homeUrl.Contains("dalvetra.example/v2/parent"))
            {
                var webViewHome = DalvetraWebView2.Source.ToString();
                if (webViewHome.Contains(noParamsHomeUrl))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: homeUrl ".../dalvetra.example/parent/..." with the page at
        /// ".../dalvetra.example/student/x" gives true, because each only has to contain one of the
        /// four markers, not the same one. Source is read without a null check.
        /// </summary>
        private bool ShouldUseWindowDotHomeApi()
        {
            var webViewHome = DalvetraWebView2.Source.ToString();

            if (homeUrl.Contains("dalvetra.example/student") || homeUrl.Contains("dalvetra.example/teacher") || homeUrl.Contains("dalvetra.example/parent") || homeUrl.Contains("dalvetra.example/v2/parent"))
            {
                if (webViewHome.Contains("dalvetra.example/student") || webViewHome.Contains("dalvetra.example/teacher") || webViewHome.Contains("dalvetra.example/parent") || webViewHome.Contains("dalvetra.example/v2/parent"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same as the string overload but skips parsing. The null check inside runs when the
        /// queued work executes.
        /// </summary>
        public void SetWebView2Source(Uri uri)
        {
            DalvetraWebView2.DispatcherQueue.TryEnqueue(() =>
            {
                if (DalvetraWebView2 != null)
                {
                    DalvetraWebView2.Source = uri;
                }

            });
        }

        /// <summary>
        /// The parameters shadow the methods of this class with the same names, so the caller's
        /// handlers are attached. The only handler of this class used here is the download dialog
        /// one.
        /// </summary>
        public void AttachCoreWebView2EventHandlers(
            TypedEventHandler<CoreWebView2, CoreWebView2PermissionRequestedEventArgs> CoreWebView2_PermissionRequested,
            TypedEventHandler<CoreWebView2, CoreWebView2NavigationStartingEventArgs> CoreWebView2_NavigationStarting,
            TypedEventHandler<CoreWebView2, CoreWebView2NavigationCompletedEventArgs> CoreWebView2_NavigationCompleted,
            TypedEventHandler<CoreWebView2, CoreWebView2NewWindowRequestedEventArgs> CoreWebView2_NewWindowRequested,
            TypedEventHandler<CoreWebView2, Object> CoreWebView2_WindowCloseRequested,
            TypedEventHandler<CoreWebView2, CoreWebView2SourceChangedEventArgs> CoreWebView2_SourceChanged,
            TypedEventHandler<WebView2, CoreWebView2WebMessageReceivedEventArgs> WebView2WebMessageReceived
            )
        {
            if (DalvetraWebView2 != null)
            {
                DalvetraWebView2.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
                DalvetraWebView2.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                DalvetraWebView2.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                DalvetraWebView2.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                DalvetraWebView2.CoreWebView2.SourceChanged += CoreWebView2_SourceChanged;
                DalvetraWebView2.WebMessageReceived += WebView2WebMessageReceived;
                DalvetraWebView2.CoreWebView2.WindowCloseRequested += CoreWebView2_WindowCloseRequested;
                // Attached here by the service itself, whatever handlers the caller passes.
                DalvetraWebView2.CoreWebView2.IsDefaultDownloadDialogOpenChanged += CoreWebView2_IsDefaultDownloadDialogOpenChanged;
            }
        }
        /// <summary>
        /// Removal matches delegates by target and method, so this detaches only handlers that are
        /// these methods of this instance.
        /// </summary>
        public void DisposeWebView2()
        {
            DalvetraWebView2.CoreWebView2.PermissionRequested -= CoreWebView2_PermissionRequested;
            DalvetraWebView2.WebMessageReceived -= WebView2WebMessageReceived;
        }

        public void WebView2WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            JsonObject jsonObj;
            if (!JsonObject.TryParse(e.TryGetWebMessageAsString(), out jsonObj)) return;
            if (!jsonObj.ContainsKey("func")) return;
            var func = jsonObj.GetNamedString("func");

        }

        /// <summary>
        /// Needs the core to exist; returns null only when no control is set.
        /// </summary>
        public CoreWebView2PrintSettings WebView2CreatePrintSettings()
        {
            if (DalvetraWebView2 != null)
            {
                return DalvetraWebView2.CoreWebView2.Environment.CreatePrintSettings();
            }
            return null;
        }

        /// <summary>
        /// Always returns on the caller's side of the dispatcher and waits for the queued script.
        /// ExecuteScriptAsync gives the script result as a JSON string.
        /// </summary>
        public async Task<String> WebView2ExecuteScriptAsync(string javaScriptCode)
        {
            // Bridges the callback queued on the UI thread back to this awaiting method.
            var taskCompletionSource = new TaskCompletionSource<String>();
            String javaScriptOutput = "";
            var isQueued = false;
            try
            {
                // TryEnqueue returns false when the queue will not accept work; a null control
                // makes this line throw, and the catch leaves isQueued false.
                isQueued = DalvetraWebView2.DispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        if (DalvetraWebView2 != null)
                        {
                            // The captured local is set here and read after the await at the end,
                            // so the returned value is the script result.
                            javaScriptOutput = await DalvetraWebView2.ExecuteScriptAsync(javaScriptCode);
                        }
                        else
                        {
                            javaScriptOutput = "";
                        }
                        taskCompletionSource.SetResult(javaScriptOutput);
                    }
                    catch (Exception e)
                    {
                        taskCompletionSource.SetException(e);
                    }

                });



            }

            catch (Exception)
            {
            }

            // When nothing was queued, for example before the web view is set, the script is not
            // run and the result is "", as for a missing web view above.
            if (!isQueued)
            {
                taskCompletionSource.SetResult(javaScriptOutput);
            }

            // Rethrows an exception passed to SetException above, so script failures reach the
            // caller.
            await taskCompletionSource.Task;

            return javaScriptOutput;
        }

        /// <summary>
        /// Returns false when no control is set, as well as when the print fails.
        /// </summary>
        public async Task<Boolean> WebView2PrintToPdfAsync(string filePath, CoreWebView2PrintSettings printSetting)
        {
            var isPrinted = false;
            if (DalvetraWebView2 != null)
            {
                isPrinted = await DalvetraWebView2.CoreWebView2.PrintToPdfAsync(filePath, printSetting);
            }
            return isPrinted;
        }


        /// <summary>
        /// The returned ID is what WebView2RemoveScriptToExecuteOnDocumentCreated needs. It is
        /// empty when no control is set.
        /// </summary>
        public async Task<String> WebView2AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            String id = String.Empty;
            if (DalvetraWebView2 != null)
            {
                id = await DalvetraWebView2.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(javaScript);
            }
            return id;
        }

        /// <summary>
        /// An empty ID is ignored, so passing on an empty result from the add method does nothing.
        /// </summary>
        public void WebView2RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            if (DalvetraWebView2 != null && id != "")
            {
                DalvetraWebView2.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(id);
            }
        }




        public async void PrintCoreWebView2PermissionSettings()
        {
            try
            {
                var settings = await DalvetraWebView2.CoreWebView2.Profile.GetNonDefaultPermissionSettingsAsync();


                foreach (var setting in settings)
                {
                    _ = "{\"PermissionSetting\": \"" + setting.PermissionKind.ToString() + ", " + setting.PermissionOrigin + ", " + setting.PermissionState.ToString() + "\"}";
                }
                _ = settings.Count;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resets each stored permission to Default in turn. If one reset fails it returns false,
        /// and the earlier resets stay in effect.
        /// </summary>
        public async Task<Boolean> ClearAllNonDefaultPermissionSettings()
        {
            try
            {
                var settings = await DalvetraWebView2.CoreWebView2.Profile.GetNonDefaultPermissionSettingsAsync();

                foreach (var setting in settings)
                {
                    await DalvetraWebView2.CoreWebView2.Profile.SetPermissionStateAsync(setting.PermissionKind, setting.PermissionOrigin, CoreWebView2PermissionState.Default);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        // Handle permission requests here
        public async void CoreWebView2_PermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs args)
        {
            // Acquire a "Deferral" object
            var permissionDeferral = args.GetDeferral();


            // Only camera and microphone get a dialog. The deferral holds the request open until
            // the dialog's callback answers it.
            if (args.PermissionKind == CoreWebView2PermissionKind.Camera)
            {
                MessageBoxUtil.MessageBox("Camera Permission Requested", "Let Dalvetra access your camera?", "Yes", "No", async (ContentDialogResult contentDialogResult) =>
                {
                    // Only a Primary result allows; any other result, including a dialog closed
                    // without a choice, denies.
                    if (contentDialogResult == ContentDialogResult.Primary)
                    {
                        await DalvetraWebView2.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Camera, args.Uri, CoreWebView2PermissionState.Allow);
                        args.State = CoreWebView2PermissionState.Allow;
                    }
                    else
                    {
                        await DalvetraWebView2.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Camera, args.Uri, CoreWebView2PermissionState.Deny);
                        args.State = CoreWebView2PermissionState.Deny;
                    }

                    // The answer is set on the request before the deferral completes it.
                    args.Handled = true;
                    permissionDeferral.Complete();
                    // Runs after the request is answered, leaving no stored choice for this origin
                    // in the profile.
                    await DalvetraWebView2.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Camera, args.Uri, CoreWebView2PermissionState.Default);
                });
            }
            else if (args.PermissionKind == CoreWebView2PermissionKind.Microphone)
            {
                // Mirrors the camera branch, using the microphone permission kind.
                MessageBoxUtil.MessageBox("Microphone Permission Requested", "Let Dalvetra access your microphone?", "Yes", "No", async (ContentDialogResult contentDialogResult) =>
                {
                    if (contentDialogResult == ContentDialogResult.Primary)
                    {
                        await DalvetraWebView2.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, args.Uri, CoreWebView2PermissionState.Allow);
                        args.State = CoreWebView2PermissionState.Allow;
                    }
                    else
                    {
                        await DalvetraWebView2.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, args.Uri, CoreWebView2PermissionState.Deny);
                        args.State = CoreWebView2PermissionState.Deny;
                    }

                    // The answer is set on the request before the deferral completes it.
                    args.Handled = true;
                    permissionDeferral.Complete();
                    await DalvetraWebView2.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, args.Uri, CoreWebView2PermissionState.Default);
                });
            }
            else
            {
                // Other kinds are completed without setting State or Handled.
                permissionDeferral.Complete();
                await Task.CompletedTask;
            }

        }

        // Handle IsDefaultDownloadDialogOpenChanged events
        //
        // Function Parameters:
        //      * Sender - CoreWebView2
        //      * args - Object (optional)
        public void CoreWebView2_IsDefaultDownloadDialogOpenChanged(CoreWebView2 sender, object args)
        {
            // The second assignment overwrites the first, so the dialog ends up at the top right
            // each time its open state changes.
            sender.DefaultDownloadDialogCornerAlignment = CoreWebView2DefaultDownloadDialogCornerAlignment.BottomLeft;
            sender.DefaultDownloadDialogCornerAlignment = CoreWebView2DefaultDownloadDialogCornerAlignment.TopRight;
        }



        //Javascript

        private String AddJSFunction(String functionName, Action<JsonObject> callBack)
        {
            // Dictionary.Add throws on a duplicate name; the cache check in StartupJavaScript
            // keeps each name from being registered twice.
            jsCallbacks.Add(functionName, callBack);
            // Doubled braces are literal braces in String.Format. For "app.navigationBar" this
            // yields a JavaScript function that keeps p1.cb as app.navigationBarCb and posts
            // {func:'app.navigationBar', p1:p1} to the host.
            return String.Format("{0}=function(p1){{ if(p1&&p1.cb){0}Cb=p1.cb; window.external.notify(JSON.stringify({{func:'{0}', p1:p1}})); }};", functionName);
        }

        public async Task InvokeJavaScript(String javaScript)
        {
            await WebView2ExecuteScriptAsync(javaScript);
        }



        /// <summary>
        /// Returns false for a name with no registered callback, without invoking anything.
        /// </summary>
        public Boolean JavaScriptNotify(String func, JsonObject jsonObj)
        {
            if (jsCallbacks.ContainsKey(func))
            {
                jsCallbacks[func].Invoke(jsonObj);

                return true;
            }
            return false;
        }


        public async Task<String> StartupJavaScript(string currentVersion, string appName, Boolean isAssignedAccessEnabled, Boolean isGkvSupported, Boolean goldkeySignIn10_3_3, Func<string, string> getSettings, Action<string, string> setSettings, Action<JsonObject> addEasySignInInfo, Func<string, JsonObject> findEasySignInInfo, Action<JsonObject> addLastUserInfo, Func<string, JsonObject> findLastUserInfo, Action<Microsoft.UI.Xaml.Visibility> setBannerBarVisiblity, Action<Microsoft.UI.Xaml.Visibility> setTabToolbarVisiblity)
        {
            // Later calls return the cached script, even if they pass different arguments.
            if (startupJS != "")
            {
                return startupJS;
            }
            // The flags become JavaScript true or false literals; the name and version are placed
            // inside single quotes.
            startupJS += String.Format("window.app={{assignedAccess:{0}, gkvSupported:{1}, name:'{2}', version:'{3}', goldkeySignin:{4}, os:'Windows'}};",
                isAssignedAccessEnabled ? "true" : "false", isGkvSupported ? "true" : "false", appName, currentVersion, goldkeySignIn10_3_3 ? "true" : "false");
            // p1 true shows the bar and false collapses it; GetNamedBoolean throws if p1 is not a
            // boolean.
            startupJS += AddJSFunction("app.assignedAccessBar", jsonObjFromReact =>
            {
                setBannerBarVisiblity(jsonObjFromReact.GetNamedBoolean("p1") ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed);
            });
            startupJS += AddJSFunction("app.navigationBar", jsonObjFromReact =>
            {
                setTabToolbarVisiblity(jsonObjFromReact.GetNamedBoolean("p1") ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed);
            });
            startupJS += AddJSFunction("app.requestAppStoreReview", async jsonObjFromReact =>
            {
                try
                {
                    if (isAssignedAccessEnabled) return;
                    // Example: stored "1.2" and current "1.3" prompts and stores "1.3". A later
                    // call with p1 false is then skipped until the version changes.
                    bool isForce = getSettings("lastReviewVer") != currentVersion || jsonObjFromReact.GetNamedBoolean("p1");
                    if (!isForce) return;
                    // The version is stored before the prompt, so a failed prompt still counts as
                    // the review for this version.
                    setSettings("lastReviewVer", currentVersion);
                    var context = StoreContext.GetDefault();
                    var hWnd = WindowNative.GetWindowHandle(DalvetraMainWindow);
                    // Gives the Store dialog an owner window, which a desktop WinUI app needs for
                    // it to show.
                    InitializeWithWindow.Initialize(context, hWnd);
                    await context.RequestRateAndReviewAppAsync();
                }
                catch (Exception)
                {

                }
            });
            // p1 carries the sign-in fields; a missing field reads as "".
            startupJS += AddJSFunction("app.studentEasySignIn", async jsonObjFromReact =>
            {
                var jsonObjFromJavaScript = jsonObjFromReact.GetNamedObject("p1");
                var easyUser = jsonObjFromJavaScript.GetNamedString("easyUser", "");
                var easyPassword = jsonObjFromJavaScript.GetNamedString("easyPassword", "");
                var dalvetraID = jsonObjFromJavaScript.GetNamedString("dalvetraID", "");
                var dalvetraPassword = jsonObjFromJavaScript.GetNamedString("dalvetraPassword", "");

                var jsonObjFromWinUI = new JsonObject();
                // With an ID present, the four values are saved and echoed back only when all of
                // them are non-empty.
                if (dalvetraID != "")
                {
                    if (easyUser != "" && easyPassword != "" && dalvetraPassword != "")
                    {
                        jsonObjFromWinUI.SetNamedValue("easyUser", JsonValue.CreateStringValue(easyUser));
                        jsonObjFromWinUI.SetNamedValue("easyPassword", JsonValue.CreateStringValue(easyPassword));
                        jsonObjFromWinUI.SetNamedValue("dalvetraID", JsonValue.CreateStringValue(dalvetraID));
                        jsonObjFromWinUI.SetNamedValue("dalvetraPassword", JsonValue.CreateStringValue(dalvetraPassword));
                        addEasySignInInfo(jsonObjFromWinUI);
                        setSettings("lastUser", easyUser);
                    }
                }
                else if (easyUser != "" && easyPassword != "")
                {
                    // Without an ID, the stored ID and password are returned only when the given
                    // password matches the saved one.
                    JsonObject existsJsonObject = findEasySignInInfo(easyUser);
                    if (existsJsonObject != null)
                    {
                        var existsPassword = existsJsonObject.GetNamedString("easyPassword", "");
                        if (easyPassword == existsPassword)
                        {
                            jsonObjFromWinUI.SetNamedValue("dalvetraID", JsonValue.CreateStringValue(existsJsonObject.GetNamedString("dalvetraID", "")));
                            jsonObjFromWinUI.SetNamedValue("dalvetraPassword", JsonValue.CreateStringValue(existsJsonObject.GetNamedString("dalvetraPassword", "")));
                            setSettings("lastUser", easyUser);
                        }
                    }
                }
                else if (easyUser != "")
                {
                    // With a user name alone, only the last user is remembered, and the reply is
                    // an empty object.
                    setSettings("lastUser", easyUser);
                }
                else
                {
                    // With no user name, the reply carries the last remembered user so the page
                    // can fill it in.
                    jsonObjFromWinUI.SetNamedValue("easyUser", JsonValue.CreateStringValue(getSettings("lastUser")));
                }
                // The reply goes to the callback the page stored as app.studentEasySignInCb
                // through the cb field of p1.
                await InvokeJavaScript(String.Format("if(app.studentEasySignInCb)app.studentEasySignInCb({0});app.studentEasySignInCb=null", jsonObjFromWinUI.Stringify()));
                await InvokeJavaScript(String.Format("if(app.studentEasySignInCb)app.studentEasySignInCb({0});", jsonObjFromWinUI.Stringify()));
            });
            // Each serialPort function stores its completion callback on serialPort and posts a
            // message whose func names the operation, along with its argument.
            startupJS += "serialPort=window.serialPort||{};" +
                "serialPort.connect=function(btName,onDone){ serialPort.onConnect=onDone; window.external.notify(JSON.stringify({func:'connect', btName:btName})); };" +
                "serialPort.bleConnect=function(config){ serialPort.bleConfig=config; window.external.notify(JSON.stringify({func:'bleConnect', config:config})); };" +
                "serialPort.read=function(onDone){ serialPort.onRead=onDone; window.external.notify(JSON.stringify({func:'read'})); };" +
                "serialPort.write=function(buf,onDone){ serialPort.onWrite=onDone; window.external.notify(JSON.stringify({func:'write', buf:buf})); };";
            await Task.CompletedTask;
            // The returned text is the full script; running it in the page is left to the caller.
            return startupJS;
        }
    }
}
