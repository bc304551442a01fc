/*
 * Deserializes AppMetaData from Core.Text in the 1.x.x form, with a required failure handler.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public delegate AppMetaData DeserializeMetaDataFrom1_x_xDelegate(Core.Text value,
        HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure);
}
