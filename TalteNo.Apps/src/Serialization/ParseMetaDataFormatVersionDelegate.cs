/*
 * Parses Core.Text into a non-nullable MetaDataFormatVersion, reporting
 * MetaDataFormatVersionParseFailure through a required handler.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public delegate MetaDataFormatVersion ParseMetaDataFormatVersionDelegate(Core.Text value, HandleExceptionAndReturnDelegate<MetaDataFormatVersionParseFailure> onMetaDataFormatVersionParseFailure);
}
