/*
 * Exception that keeps the refused AppRemote and puts that remote's Secret into its message text.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public class AppRemoteUnauthorizedAccess : FunctionException
    {
        public AppRemote AppRemote { get; }

        public AppRemoteUnauthorizedAccess(AppRemote appRemote, System.Exception inner = null)
            : base($"Unauthorized access to app remote with secret {appRemote.Secret}.", inner)
        {
            AppRemote = appRemote;
        }
    }
}
