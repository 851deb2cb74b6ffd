/*
 * Loads Branding.json from the application base directory once, into a shared instance, and
 * exposes named string arrays from its root object.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IXRIRIX.Common.Branding
{
    public class Branding
    {
        #region Instance
        public static Branding Current { get; } = new Branding();
        #endregion

        #region Properties - Fields
        private readonly JsonElement _settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Branding.json"))).RootElement;
        #endregion

        #region Methods
        public string[] GetStringArray(string key)
        {
            // Throws if the key is missing or its value is not an array.
            return _settings.GetProperty(key).EnumerateArray().Select(x => x.GetString()).ToArray();
        }
        #endregion
    }
}
