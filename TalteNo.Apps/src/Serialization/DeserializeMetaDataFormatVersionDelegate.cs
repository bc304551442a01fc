/*
 * Reads a MetaDataFormatVersion from Core.Text, or returns null; the deserialize failure handler
 * is optional.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public delegate MetaDataFormatVersion? DeserializeMetaDataFormatVersionDelegate(Core.Text value, HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure = null);
}
