using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    // The delegate is defined once, in AddAppFileExecutableRightsIfRequired.cs (the fuller copy).
}
