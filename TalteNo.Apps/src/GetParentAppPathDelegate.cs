/*
 * Maps an AppPath to a parent AppPath, with null allowed as the result.
 */
namespace TalteNo.Apps
{
    public delegate AppPath? GetParentAppPathDelegate(AppPath path);
}
