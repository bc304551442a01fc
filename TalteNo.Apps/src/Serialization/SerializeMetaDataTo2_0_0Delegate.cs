using TalteNo.Core;

namespace TalteNo.Apps.Serialization
{
    /// <summary>
    /// Delegate for serializing app metadata to the 2.0.0 format.
    /// </summary>
    public delegate Text SerializeMetaDataTo2_0_0Delegate(AppMetaData value);
}
