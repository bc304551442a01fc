// Part of stubs/ApiServer, the loopback stand-in for the TalteNo API server (see Program.cs):
// a built package file (zip or pack1) with what the summaries and the pack1 meta document tell of it.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class Package
    {
        public string FilePath;
        public long Size;
        /// <summary>xxHash32 (seed 42) of each chunk of the package as hex of the uint; empty when the app sets no chunk size.</summary>
        public List<string> ChunkHashes = new List<string>();
        /// <summary>The pack1 meta document; null for zip.</summary>
        public JObject Meta;
    }
}
