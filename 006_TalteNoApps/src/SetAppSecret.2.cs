using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    // The delegate is defined once, in SetAppSecret.cs (the fuller copy).
}
