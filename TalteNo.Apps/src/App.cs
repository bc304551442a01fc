using TalteNo.Core;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Represents the local data app.
    /// </summary>
    public class App
    {
        /// <summary>
        /// The path is stored without checks; a null override means no metadata file name is given.
        /// </summary>
        public App(
            Path path,
            Text? overrideMetaDataFileName = null)
        {
            Path = path;
            OverrideMetaDataFileName = overrideMetaDataFileName;
        }

        /// <summary>
        /// Gets the path of the app.
        /// </summary>
        public Path Path { get; }

        /// <summary>
        /// Gets the overriding file name of the app meta data.
        /// </summary>
        public Text? OverrideMetaDataFileName { get; }

        /// <summary>
        /// Gets the cached meta data instance. This value is set by the functions.
        /// </summary>
        public AppMetaData? MetaDataCache { get; set; }
    }
}
