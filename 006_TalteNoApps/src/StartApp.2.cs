using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    // The delegate is defined once, in StartApp.cs (the fuller copy).
}
