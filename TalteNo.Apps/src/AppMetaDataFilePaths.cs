/*
 * Holds the name of the current metadata file and, separately, a list of older names.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class AppMetaDataFilePaths
    {
        /// <summary>
        /// Older file names, kept apart from Current; this list holds a single name.
        /// </summary>
        public static readonly ImmutableArray<string> Deprecated = new ImmutableArray<string>(new [] { "patcher_cache.json" });
        
        public static readonly string Current = "app_data.json";
    }
}
