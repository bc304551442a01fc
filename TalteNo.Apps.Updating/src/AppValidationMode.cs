/*
 * Three validation modes passed to the update and estimate delegates.
 */
namespace TalteNo.Apps.Updating
{
    public enum AppValidationMode
    {
        MetaData,
        FileSystem,
        Hashes
    }
}
