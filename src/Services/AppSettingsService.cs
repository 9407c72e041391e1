/*
 * Stores app settings through an injected key-value store and keeps a JSON document of domain
 * lists under the "remoteSettings" key. The document can be downloaded from a fixed endpoint,
 * rebuilt from built-in defaults, or extended one domain at a time. Each writer reads the current
 * document through CachedRemoteSettingsToJsonObj, edits it, and writes the whole serialized text
 * back. Readers such as the field check and the preview list see the cached parse, so once it
 * exists, in-place edits show up at once while downloaded text does not. The class also reports
 * package details, checks assigned access, and requests or reacts to lock-screen unlocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvetra.Interfaces;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.LockScreen;
using Windows.Data.Json;
using Windows.Services.Store;
using Windows.System.UserProfile;

namespace Dalvetra.Services
{
    public class AppSettingsService:IAppSettingsService
    {
        /// <summary>
        /// Backing store for every read and write. All access goes through GetSettings and
        /// SetSettings, which swallow its exceptions.
        /// </summary>
        private IAppData _appData;

        public string AppName => Windows.ApplicationModel.Package.Current.DisplayName;
        public string AppVersion
        {
            get
            {
                var package = Windows.ApplicationModel.Package.Current;
                // Joins all four package version parts with dots, for example 1.4.0.0.
                var version = $"{package.Id.Version.Major}.{package.Id.Version.Minor}.{package.Id.Version.Build}.{package.Id.Version.Revision}";
                return version;
            }

        }

        /// <summary>
        /// Formatted with the current culture's default date and time pattern.
        /// </summary>
        public string InstallDate => Windows.ApplicationModel.Package.Current.InstalledDate.ToString();

        public string SettingsURL
        {
            // Endpoint fetched by UpdateRemoteSettings.
            get => "https://signin.learnvendor.example/app/settingsv2.json";
        }

        /// <summary>
        /// Only CachedRemoteSettingsToJsonObj assigns this; it stays null until a stored document
        /// parses.
        /// </summary>
        public JsonObject RemoteSettingsCache { get; private set; }
        public bool IsGkvSupported { get; set; } = false;
        public StoreContext StoreContext { get; set; }
        public bool SylazaSignIn10_3_3 { get; set; } = true;


        public AppSettingsService(IAppData appData)
        {
            _appData = appData;
        }

        public string GetSettings(string key)
        {
            // A failing store read yields an empty string, which callers then treat as missing
            // data when they parse it.
            try
            {
                _appData.GetSettings(key, out string value);
                return value;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        public void SetSettings(string key, string value)
        {
            // Write failures are ignored, so a caller cannot tell whether the value was saved.
            try
            {
                _appData.SetSettings(key, value);
            }
            catch (Exception ex)
            {
            }
        }


        public void AddBlockedDomain(string domain)
        {
            // When the cache exists this is that same object, so the edit below also updates what
            // later readers see. When it does not, a fresh object is saved and is parsed on the
            // next read.
            JsonObject json = CachedRemoteSettingsToJsonObj();
            var jsonArray = new JsonArray();
            // A missing or non-array entry is replaced by a new one-element array rather than left
            // alone.
            if (json.TryGetValue("blockDomains", out var obj) && obj.ValueType == JsonValueType.Array)
            {
                jsonArray = obj.GetArray();
            }
            // No duplicate check is made: adding the same domain twice stores it twice.
            jsonArray.Add(JsonValue.CreateStringValue(domain));
            json.SetNamedValue("blockDomains", jsonArray);
            SetSettings("remoteSettings", json.Stringify());
        }

        public void AddHomeDomain(string domain)
        {
            JsonObject json = CachedRemoteSettingsToJsonObj();
            // Unlike AddBlockedDomain, nothing is added when the list is absent or not an array,
            // yet the unchanged document is still written back.
            if(json.TryGetValue("homeDomains", out var obj) && obj.ValueType == JsonValueType.Array)
            {
                var jsonArray = obj.GetArray();
                jsonArray.Add(JsonValue.CreateStringValue(domain));
                json.SetNamedValue("homeDomains", jsonArray);
            }
            SetSettings("remoteSettings", json.Stringify());
        }


        public void CreateCustomDomainsLists()
        {
            // Other keys already in the document are kept. Only the four lists below are
            // overwritten, and they are exactly the keys DoesCachedRemoteSettingsContainAllFields
            // checks.
            JsonObject json = CachedRemoteSettingsToJsonObj();

            var jsonArray = new JsonArray();
            jsonArray.Add(JsonValue.CreateStringValue("learnvendor.example"));
            json.SetNamedValue("internalDomains", jsonArray);

            jsonArray = new JsonArray();
            jsonArray.Add(JsonValue.CreateStringValue("courseware.learnvendor.example"));
            jsonArray.Add(JsonValue.CreateStringValue("institute.example"));
            jsonArray.Add(JsonValue.CreateStringValue("tokenvendor.example"));
            jsonArray.Add(JsonValue.CreateStringValue("tokenvault.example"));
            jsonArray.Add(JsonValue.CreateStringValue("tokenid.example"));
            jsonArray.Add(JsonValue.CreateStringValue("idvendor.example"));
            jsonArray.Add(JsonValue.CreateStringValue("onlineschool.example"));
            jsonArray.Add(JsonValue.CreateStringValue("paypal.com"));
            jsonArray.Add(JsonValue.CreateStringValue("authorize.net"));
            jsonArray.Add(JsonValue.CreateStringValue("homelearning.example"));
            jsonArray.Add(JsonValue.CreateStringValue("learnersgroup.example"));
            jsonArray.Add(JsonValue.CreateStringValue("familyportal.example"));
            jsonArray.Add(JsonValue.CreateStringValue("vitalsource.com"));
            jsonArray.Add(JsonValue.CreateStringValue("labstream.example"));
            jsonArray.Add(JsonValue.CreateStringValue("learnersgroup.example"));
            jsonArray.Add(JsonValue.CreateStringValue("learnvendor.example/store/"));
            json.SetNamedValue("internalDomainsWithHomeButton", jsonArray);

            // Resets blocked domains to empty, discarding any added by AddBlockedDomain.
            jsonArray = new JsonArray();
            json.SetNamedValue("blockDomains", jsonArray);


            jsonArray = new JsonArray();
            jsonArray.Add(JsonValue.CreateStringValue("learnvendor.example/"));
            jsonArray.Add(JsonValue.CreateStringValue("signin.learnvendor.example/SignIn/index.html"));
            json.SetNamedValue("signOutSuffix", jsonArray);
            SetSettings("remoteSettings", json.Stringify());
        }

        /// <summary>
        /// Being async void, callers cannot await it or see its failures. All errors, including
        /// network and URI ones, are swallowed.
        /// </summary>
        public async void UpdateRemoteSettings()
        {
            try
            {
                using var httpClient = new Windows.Web.Http.HttpClient();
                using var response = await httpClient.GetAsync(new Uri(SettingsURL));

                if (response.IsSuccessStatusCode)
                {
                    var data = await response.Content.ReadAsStringAsync();
                    // Bodies of two characters or fewer, such as "{}", are treated as empty and
                    // leave the stored document unchanged.
                    if (data.Length > 2)
                    {
                        SetSettings("remoteSettings", data);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// The first successful parse is kept for the life of the service. Later writes of
        /// "remoteSettings", including downloads, do not refresh it. Until a parse succeeds, each
        /// call returns a new empty object, which lacks every field.
        /// </summary>
        public JsonObject CachedRemoteSettingsToJsonObj()
        {
            if (RemoteSettingsCache == null)
            {
                if (JsonObject.TryParse(GetSettings("remoteSettings"), out JsonObject json))
                {
                    RemoteSettingsCache = json;
                }
                if (RemoteSettingsCache == null)
                {
                    return new JsonObject();
                }
            }
            return RemoteSettingsCache;
        }

        public bool DoesCachedRemoteSettingsContainAllFields()
        {
            JsonObject json = CachedRemoteSettingsToJsonObj();
            // Only key presence is checked, not whether the values are arrays.
            if (json.ContainsKey("internalDomains") && json.ContainsKey("internalDomainsWithHomeButton") && json.ContainsKey("blockDomains") && json.ContainsKey("signOutSuffix"))
            {
                return true;
            }
            return false;
        }

        public void SettingsUnlockRetry()
        {
            // start stays 0 when the stored value is missing or unparsable, making dif the full
            // epoch time, so the method returns early.
            long dif, now, start = 0;
            now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            long.TryParse(GetSettings("OpenSettingsMs"), out start);
            dif = now - start;
            // A negative gap means the stored time lies in the future, so no unlock is requested.
            if (dif < 0)
                return;
            if (dif > 7000)
                return;
            // With a network the window is 0 to 5000 ms; without one it is 0 to 7000 ms. For
            // example, a gap of 6000 ms requests an unlock only when offline.
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                if (dif > 5000)
                {
                    return;
                }
            }
            LockApplicationHost host = LockApplicationHost.GetForCurrentView();
            // A null host means there is no lock-screen host for the current view, so nothing is
            // requested.
            if (host != null)
            {
                host.RequestUnlock();
            }
        }

        public bool IsAssignedAccessEnabled()
        {
            return AssignedAccessSettings.GetDefault().IsEnabled;
        }

        /// <summary>
        /// Event handler that ends the whole application as soon as unlocking begins.
        /// </summary>
        public void LockHost_Unlocking(LockApplicationHost sender, LockScreenUnlockingEventArgs args)
        {
            Microsoft.UI.Xaml.Application.Current.Exit();
        }

        public List<string> GetLilacProblemPreview()
        {
            List<string> data = new List<string>();
            try
            {
                JsonObject json = CachedRemoteSettingsToJsonObj();
                if (json.ContainsKey("lilacProblemPreview"))
                {
                    // A non-string element makes GetString throw. The catch then returns the
                    // still-empty list, since data is only assigned after the whole conversion
                    // succeeds.
                    data = json.GetNamedArray("lilacProblemPreview").Select(item => item.GetString()).ToList();
                }
            }
            catch (Exception)
            {

            }
            return data;
        }
    }
}
