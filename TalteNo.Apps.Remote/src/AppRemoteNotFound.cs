/*
 * Exception, derived from FunctionException, for an app remote that was not found by its secret.
 * The secret is put in the message and kept as the Secret property.
 */
namespace TalteNo.Apps.Remote
{
    using System;
    using TalteNo.Core.CSharp;

    public class AppRemoteNotFound : FunctionException
    {
        public AppSecret Secret { get; }

        public AppRemoteNotFound(AppSecret secret, Exception inner = null)
            : base($"App remote with secret {secret} not found.", inner)
        {
            Secret = secret;
        }
    }
}
