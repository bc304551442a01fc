// Part of stubs/ApiServer, the loopback stand-in for the TalteNo API server (see Program.cs):
// one app of the data folder, read from <data>/<app secret>/app.json and its version folders.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class AppData
    {
        public string Secret;
        public string DisplayName;
        public bool UseKeys;
        public bool UseToken;
        /// <summary>The app's password; null or empty when the app uses none.</summary>
        public string Password;
        /// <summary>"zip" or "pack1".</summary>
        public string Compression;
        /// <summary>0 = no chunk hashes.</summary>
        public long ChunkSize;
        /// <summary>0 = the package is one file.</summary>
        public long PartSize;
        public JArray Actions;
        public SortedDictionary<int, VersionData> Versions = new SortedDictionary<int, VersionData>();

        public bool UsePassword => !string.IsNullOrEmpty(Password);

        /// <summary>The lowest version whose previous version exists (so it has a diff), 0 when none.</summary>
        public int LowestVersionWithDiff => Versions.Keys.Where(v => Versions.ContainsKey(v - 1)).DefaultIfEmpty(0).Min();

        /// <summary>Reads the app whose secret is the folder name; null when there is no such app.</summary>
        public static AppData Read(string dataDir, string secret)
        {
            if (string.IsNullOrEmpty(secret) || secret.Contains('/') || secret.Contains('\\') || secret.StartsWith("."))
            {
                return null;
            }

            string dir = Path.Combine(dataDir, secret);
            string settingsPath = Path.Combine(dir, "app.json");
            if (!File.Exists(settingsPath))
            {
                return null;
            }

            JObject settings = JObject.Parse(File.ReadAllText(settingsPath));
            var app = new AppData
            {
                Secret = secret,
                DisplayName = (string) settings["displayName"],
                UseKeys = (bool?) settings["useKeys"] ?? false,
                UseToken = (bool?) settings["useToken"] ?? false,
                Password = (string) settings["password"],
                Compression = (string) settings["compression"] ?? "zip",
                ChunkSize = (long?) settings["chunkSize"] ?? 0,
                PartSize = (long?) settings["partSize"] ?? 0,
                Actions = settings["actions"] as JArray ?? new JArray()
            };

            foreach (string versionDir in Directory.GetDirectories(dir))
            {
                if (int.TryParse(Path.GetFileName(versionDir), out int id) && id > 0)
                {
                    app.Versions[id] = VersionData.Read(versionDir, id);
                }
            }

            return app;
        }
    }
}
