/*
 * Reads AppMetaData from a file path, or returns null, with required handlers for access denial, a
 * missing file, a deserialize failure and an unsupported format version. Unlike
 * ReadAppMetaDataDelegate, it takes a raw path instead of an App.
 */
using TalteNo.Apps.Serialization;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public delegate AppMetaData? ReadAppMetaDataFromFileDelegate(Core.IO.Path path,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
        HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile,
        HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure,
        HandleExceptionAndReturnDelegate<UnsupportedMetaDataFormatVersion> onUnsupportedMetaDataFormatVersion);
}
