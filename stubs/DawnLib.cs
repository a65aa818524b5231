// Stand-in for the content library (namespaces Dusk and DawnLib): the content handler singleton and
// the asset loader that answers a mod's settings. The real library takes the settings from the
// asset bundle; this one reads a plain file of "name = value" lines.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace Dusk
{
    public class ContentHandler<T> where T : ContentHandler<T>
    {
        public static T Instance { get; private set; }
        protected ContentHandler() => Instance = (T)this;
    }
}

namespace DawnLib
{
    public class AssetLoader
    {
        private readonly Dictionary<string, string> settings;

        protected AssetLoader(string settingsPath) =>
            settings = File.ReadLines(settingsPath).Select(l => l.Split('=', 2)).Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());

        /// <summary>An unknown name throws, as a dictionary lookup does.</summary>
        public ConfigEntry<T> GetConfig<T>(string name) =>
            new((T)System.Convert.ChangeType(settings[name], typeof(T), CultureInfo.InvariantCulture));
    }
}
