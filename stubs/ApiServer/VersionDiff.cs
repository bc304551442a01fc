// Part of stubs/ApiServer, the loopback stand-in for the TalteNo API server (see Program.cs):
// what changed from version v-1 to version v. Modified lists every entry present in both versions;
// unchanged is the part of it whose content is the same (the client takes those as empty patches).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ApiServer
{
    public class VersionDiff
    {
        public List<string> Added;
        public List<string> Modified;
        public List<string> Unchanged;

        public static VersionDiff Make(VersionData previous, VersionData version)
        {
            List<string> previousEntries = previous.GetEntries();
            List<string> entries = version.GetEntries();
            List<string> modified = entries.Where(previousEntries.Contains).ToList();
            return new VersionDiff
            {
                Added = entries.Where(x => !previousEntries.Contains(x)).ToList(),
                Modified = modified,
                Unchanged = modified.Where(x => x.EndsWith("/") ||
                                                AreFilesEqual(previous.GetFullPath(x), version.GetFullPath(x))).ToList()
            };
        }

        private static bool AreFilesEqual(string a, string b)
        {
            if (new FileInfo(a).Length != new FileInfo(b).Length)
            {
                return false;
            }

            using (FileStream streamA = File.OpenRead(a))
            using (FileStream streamB = File.OpenRead(b))
            {
                var bufferA = new byte[65536];
                var bufferB = new byte[65536];
                int read;
                while ((read = streamA.ReadAtLeast(bufferA, bufferA.Length, false)) > 0)
                {
                    streamB.ReadAtLeast(bufferB, read, false);
                    if (!bufferA.AsSpan(0, read).SequenceEqual(bufferB.AsSpan(0, read)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
