/*
 * Delegate that produces an AppMetaData with no arguments and no error handlers.
 */
namespace TalteNo.Apps
{
    public delegate AppMetaData GetDefaultAppMetaDataDelegate();
}
