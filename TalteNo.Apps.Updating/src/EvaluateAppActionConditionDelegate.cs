/*
 * Signature that evaluates a remote action condition for an app to a bool, with an optional
 * UnauthorizedAccess handler.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public delegate bool EvaluateAppActionConditionDelegate(
        App app, AppRemoteActionConditionInfo appActionConditionInfo,
        HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);
}
