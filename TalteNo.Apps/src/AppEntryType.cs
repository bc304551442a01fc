/*
 * Enumerates the two entry kinds: File is 0 and Directory is 1.
 */
namespace TalteNo.Apps
{
    public enum AppEntryType
    {
        File,
        Directory
    }
}
