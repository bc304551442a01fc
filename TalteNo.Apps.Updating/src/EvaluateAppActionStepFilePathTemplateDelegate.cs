/*
 * Signature that resolves a step file path template into a Path, using the action's temp
 * directory.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate Path EvaluateAppActionStepFilePathTemplateDelegate(
        App app, Path appActionTempDirPath, Text appActionStepFilePathTemplate);
}
