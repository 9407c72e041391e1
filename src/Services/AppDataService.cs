/*
 * Reads and writes string settings in the app's local settings container. SetSettings adds a
 * missing key or overwrites an existing one, while GetSettings reports whether the key exists and
 * returns its value, or an empty string when it is missing.
 */
using System.Collections.Generic;
using Windows.Storage;

using Dalvetra.Interfaces;

namespace Dalvetra.Services
{
    public class AppDataService : IAppData
    {
        private ApplicationDataContainer AppDataContainer => ApplicationData.Current.LocalSettings;

        public bool SetSettings(string key, string settingsValue)
        {
            bool isSettingSuccessful = false;
            if (!AppDataContainer.Values.ContainsKey(key))
            {
                isSettingSuccessful = AppDataContainer.Values.TryAdd(key, settingsValue);
            }
            else
            {
                // An existing key is overwritten, and this always reports success.
                AppDataContainer.Values[key] = settingsValue;
                isSettingSuccessful = true;
            }
            return isSettingSuccessful;
        }

        public bool GetSettings(string key, out string settingsValue)
        {
            bool isGettingSuccessful = AppDataContainer.Values.TryGetValue(key, out object settings);
            if (isGettingSuccessful == true)
            {
                // A stored value that is not a string makes this cast throw.
                settingsValue = (string)settings;
                return isGettingSuccessful;
            }
            else
            {
                settingsValue = "";
                return isGettingSuccessful;
            }
            
        }
    }
}
