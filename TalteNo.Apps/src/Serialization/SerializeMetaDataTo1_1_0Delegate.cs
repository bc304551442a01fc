/*
 * Turns AppMetaData into Core.Text in the 1.1.0 form, with no handlers.
 */
namespace TalteNo.Apps.Serialization
{
    public delegate Core.Text SerializeMetaDataTo1_1_0Delegate(AppMetaData value);
}
