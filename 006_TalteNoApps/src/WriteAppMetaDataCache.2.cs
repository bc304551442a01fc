using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Writes the app's metadata cache; access failures go to the handler.
    /// </summary>
    public delegate object WriteAppMetaDataCacheDelegate(App app, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
