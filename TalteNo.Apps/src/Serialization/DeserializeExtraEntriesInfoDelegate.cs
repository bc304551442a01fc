/*
 * Parses Core.Text into an immutable array of extra entry infos, with a required deserialize
 * failure handler.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public delegate Core.CSharp.ImmutableArray<AppExtraEntryInfo> DeserializeExtraEntriesInfoDelegate(Core.Text value, HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure);
}
