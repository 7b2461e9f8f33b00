using System;
using System.IO;
using System.Xml.Serialization;

namespace App.Automation {
    /// <summary>
    /// Keeps the settings in BTEBlock/settings.xml in the user's application-data folder; until
    /// they are first saved, those of the settings.xml beside the program are used.
    /// </summary>
    public static class FirewallApplier {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(BTEBlock.Settings));

        internal static string SavedPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BTEBlock", "settings.xml"); }
        }

        public static void Save(BTEBlock.Settings settings) {
            string path = SavedPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path)) {
                Serializer.Serialize(stream, settings);
            }
        }

        public static BTEBlock.Settings Load() {
            string path = SavedPath;
            if (!File.Exists(path)) {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml");
            }
            using (FileStream stream = File.OpenRead(path)) {
                return (BTEBlock.Settings)Serializer.Deserialize(stream);
            }
        }
    }
}
