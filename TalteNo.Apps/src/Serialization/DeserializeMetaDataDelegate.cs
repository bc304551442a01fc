/*
 * Turns Core.Text into AppMetaData; the handlers for a deserialize failure and for an unsupported
 * format version are optional and default to null.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public delegate AppMetaData DeserializeMetaDataDelegate(Core.Text value, HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure = null, HandleExceptionAndReturnDelegate<UnsupportedMetaDataFormatVersion> onUnsupportedMetaDataFormatVersion = null);
}
