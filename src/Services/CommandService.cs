/*
 * Turns UI actions into work on shared services. Each [RelayCommand] method is exposed as an
 * ICommand by the CommunityToolkit source generator, which is why the class is partial. The method
 * bodies forward to the settings, Bluetooth and web view services resolved from the default Ioc
 * container. SetControls supplies the window and settings button, and it must run before
 * HideSettingsClick or CheckForUpdatesClick, which read them.
 */
using Dalvetra.Utilities;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Services.Store;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using WinRT.Interop;

namespace Dalvetra.Services
{
    public partial class CommandService
    {
        private Window window;
        private Button settingsButton;
        private AppSettingsService AppSettingsSrv;
        private BluetoothClassicService BluetoothCellusBotSrv;
        private WebViewService WebViewSrv;

        /// <summary>
        /// GetRequiredService throws if a service is not registered, so the container must be
        /// configured before this type is built.
        /// </summary>
        public CommandService()
        {
            AppSettingsSrv = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetRequiredService<AppSettingsService>();
            BluetoothCellusBotSrv = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetRequiredService<BluetoothClassicService>();
            WebViewSrv = CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetRequiredService<WebViewService>();
        }

        public void SetControls(Window window, Button button)
        {
            settingsButton = button;
            this.window = window;
        }

        /// <summary>
        /// The generated command property is VersionInfoClickCommand; the dialog text comes from
        /// the name, version and install date held by the settings service.
        /// </summary>
        [RelayCommand]
        public void VersionInfoClick()
        {
            MessageBoxUtil.MessageBox(
                AppSettingsSrv.AppName + " App Info",
                string.Format("Installed Version: {0}\nLast Updated: {1}", AppSettingsSrv.AppVersion, AppSettingsSrv.InstallDate)
            );
        }

        /// <summary>
        /// Both tuple items start null and stay null when no update is found or an exception is
        /// caught. Otherwise they hold whatever the queued progress callbacks wrote before the
        /// method returned; for example, a callback reporting 0.4 leaves (0.4, false).
        /// </summary>
        public async Task<(double?, bool?)> CheckForUpdatesClick()  //double? webViewProgress, bool? webProgressIsIndeterminate
        {
            double? webViewProgress = null;
            bool? webProgressIsIndeterminate = null;

            try
            {
                // The StoreContext is created once and cached on the settings service so later
                // checks reuse it. The update request shows UI, so the context is tied to the
                // window first.
                if (AppSettingsSrv.StoreContext == null)
                {
                    AppSettingsSrv.StoreContext = StoreContext.GetDefault();
                    InitializeWithWindow.Initialize(AppSettingsSrv.StoreContext, WindowNative.GetWindowHandle(window));
                }

                // Asks the Store for pending updates of the app and its optional packages; an
                // empty list shows a message and returns the null tuple early.
                IReadOnlyList<StorePackageUpdate> updates = await AppSettingsSrv.StoreContext.GetAppAndOptionalStorePackageUpdatesAsync();
                if (updates.Count == 0)
                {
                    MessageBoxUtil.MessageBox("Updater", "We were unable to find an update at this time. Nothing to Update.");
                    return (webViewProgress, webProgressIsIndeterminate);
                }

                IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> asyncInfo = AppSettingsSrv.StoreContext.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
                asyncInfo.Progress = (asyncInfo, prog) =>
                {
                    // Progress callbacks may arrive off the UI thread, so the writes to the
                    // captured locals are posted to the window's dispatcher queue.
                    window.Content.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
                    {
                        webViewProgress = prog.PackageDownloadProgress;
                        webProgressIsIndeterminate = false;
                    });
                };
                // Waits for download and install to finish; the StorePackageUpdateResult is not
                // inspected.
                await asyncInfo.AsTask();
            }
            catch (Exception ex)
            {
                // Any failure, including one during download or install, shows the same message as
                // the no-update case.
                MessageBoxUtil.MessageBox("Updater", "We were unable to find an update at this time. Nothing to Update.");
            }

            return (webViewProgress, webProgressIsIndeterminate);
        }

        /// <summary>
        /// Toggles the button and persists the choice: hiding stores "1" under HideSettings, and
        /// showing overwrites it with an empty string.
        /// </summary>
        [RelayCommand]
        public void HideSettingsClick()
        {
            if (settingsButton.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed)
            {
                AppSettingsSrv.SetSettings("HideSettings", "");
                settingsButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
            else
            {
                AppSettingsSrv.SetSettings("HideSettings", "1");
                settingsButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }

        [RelayCommand]
        public void PairDeviceClick()
        {
            BluetoothCellusBotSrv.PairDevice("");
        }

        [RelayCommand]
        public void UnpairDeviceClick()
        {
            BluetoothCellusBotSrv.UnpairDevice("");
        }

        /// <summary>
        /// Records the current Unix time in milliseconds under OpenSettingsMs, then requests an
        /// unlock only when GetForCurrentView returns a lock host.
        /// </summary>
        [RelayCommand]
        public void SettingsButtonClick()
        {
            long openMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            AppSettingsSrv.SetSettings("OpenSettingsMs", openMs.ToString());

            var lockHost = Windows.ApplicationModel.LockScreen.LockApplicationHost.GetForCurrentView();
            if (lockHost != null)
            {
                lockHost.RequestUnlock();
            }
        }

        [RelayCommand]
        public void RefreshButtonClick()
        {
            WebViewSrv.RefreshWebPage();
        }

        [RelayCommand]
        public void HomeButtonClick()
        {
        }

        [RelayCommand]
        public void DotsButtonClick()
        {
        }
    }
}
