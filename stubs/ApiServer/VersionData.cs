// Part of stubs/ApiServer, the loopback stand-in for the TalteNo API server (see Program.cs):
// one published version, <data>/<app secret>/<version id>/version.json plus its files in files/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class VersionData
    {
        public int Id;
        public string Label;
        public string Changelog;
        public string MainExecutable;
        public string MainExecutableArgs;
        /// <summary>The folder that holds the version's files.</summary>
        public string FilesDir;

        public static VersionData Read(string versionDir, int id)
        {
            string settingsPath = Path.Combine(versionDir, "version.json");
            JObject settings = File.Exists(settingsPath) ? JObject.Parse(File.ReadAllText(settingsPath)) : new JObject();
            return new VersionData
            {
                Id = id,
                Label = (string) settings["label"] ?? id.ToString(),
                Changelog = (string) settings["changelog"],
                MainExecutable = (string) settings["mainExecutable"],
                MainExecutableArgs = (string) settings["mainExecutableArgs"],
                FilesDir = Path.Combine(versionDir, "files")
            };
        }

        /// <summary>
        /// Every entry of the version, relative, '/'-separated, in ordinal order; directories end with '/'.
        /// </summary>
        public List<string> GetEntries()
        {
            var entries = new List<string>();
            if (!Directory.Exists(FilesDir))
            {
                return entries;
            }

            foreach (string path in Directory.EnumerateFileSystemEntries(FilesDir, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(FilesDir, path).Replace('\\', '/');
                entries.Add(Directory.Exists(path) ? relative + "/" : relative);
            }

            entries.Sort(StringComparer.Ordinal);
            return entries;
        }

        public List<string> GetFiles()
        {
            return GetEntries().Where(x => !x.EndsWith("/")).ToList();
        }

        public string GetFullPath(string entry)
        {
            return Path.Combine(FilesDir, entry);
        }
    }
}
