/*
 * Deserializes AppMetaData from Core.Text that has no format version, with a required failure
 * handler.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public delegate AppMetaData DeserializeMetaDataFromUnversionedFormatDelegate(Core.Text value, HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure);
}
