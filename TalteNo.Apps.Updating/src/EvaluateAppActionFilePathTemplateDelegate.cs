/*
 * Signature that resolves an action file path template Text into a Path.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate Path EvaluateAppActionFilePathTemplateDelegate(
        App app, Text appActionFilePathTemplate);
}
