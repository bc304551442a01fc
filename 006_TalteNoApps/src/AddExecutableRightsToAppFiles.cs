using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    // The delegate stands once, with its null-defaulting or fuller doc, in AddExecutableRightsToAppFilesDelegate.cs.
}
