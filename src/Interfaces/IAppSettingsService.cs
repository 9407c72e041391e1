/*
 * Declares app settings data: name, version, install date, a settings URL with a cached remote
 * JSON object, and a Store context. It also declares methods to refresh remote settings, retry a
 * settings unlock and handle lock-screen unlocking.
 */
using Windows.ApplicationModel.LockScreen;
using Windows.Services.Store;
using Windows.Data.Json;

namespace Dalvetra.Interfaces
{
    public interface IAppSettingsService
    {
        string AppName { get; }
        string AppVersion { get; }
        string InstallDate { get; }
        string SettingsURL { get; }
        JsonObject RemoteSettingsCache { get; }
        public bool IsGkvSupported { get; set; }
        public StoreContext StoreContext { get; set; }

        void UpdateRemoteSettings();
        JsonObject CachedRemoteSettingsToJsonObj();
        void SettingsUnlockRetry();
        bool IsAssignedAccessEnabled();
        void LockHost_Unlocking(LockApplicationHost sender, LockScreenUnlockingEventArgs args);
    }
}
