/*
 * Deserializes AppMetaData from Core.Text in the 2.x.x form; the failure handler is required.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public delegate AppMetaData DeserializeMetaDataFrom2_x_xDelegate(Core.Text value, HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure);
}
