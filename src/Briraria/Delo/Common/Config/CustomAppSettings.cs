/*
 * Holds configuration key/value pairs in memory. AddKeyValuePair inserts a new key and rejects
 * duplicates, UpdateKeyValuePair only overwrites keys already present, and the two GetConfigValue
 * overloads read values either strictly or with a fallback. Keys compare case-sensitively because
 * the dictionary uses the default string comparer.
 */
using System.Collections.Generic;

namespace Briraria.Delo.Common.Config
{
    public class CustomAppSettings
    {
        private Dictionary<string, string> appSettings = new Dictionary<string, string>();

        public void AddKeyValuePair(string key, string val)
        {
            // Each key may be added once; a repeated key throws instead of replacing the stored
            // value.
            if (!appSettings.ContainsKey(key))
            {
                appSettings.Add(key, val);
            }
            else
            {
                throw new System.Exception(string.Format("Не уникальный параметр в конфигурационном файле: {0}", key));
            }
        }

        public void UpdateKeyValuePair(string key, string val)
        {
            // Only an existing key may be overridden, so an override for an unknown key throws.
            if (appSettings.ContainsKey(key))
            {
                appSettings[key] = val;
            }
            else
            {
                throw new System.Exception(string.Format("Секция CommonAppSettings не содержит параметра, который переопределяется в PersonalOverrideCommonAppSettings: {0}", key));
            }
        }

        public string GetConfigValue(string key)
        {
            try
            {
                // Any failure of the indexer, such as a missing key or a null key, is rethrown as
                // an exception that names the key.
                return appSettings[key];
            }
            catch (System.Exception)
            {
                throw new System.Exception(string.Format("Не удалось получить значение из конфигурационного файла для параметра: {0}", key));
            }
        }

        public string GetConfigValue(string key, string defaultValue)
        {
            string tmp;
            // The fallback is used only when the key is absent; a stored null is returned as it
            // is.
            if (!appSettings.TryGetValue(key, out tmp))
                return defaultValue;
            return tmp;
        }
    }
}
