/*
 * Defines the error raised when an app needs a license key, or an update is refused by a premier
 * version lock.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    public class AppLicenseKeyRequired : FunctionException
    {
        public AppLicenseKeyRequired(System.Exception inner = null) : base(
            "The license key required exception. The license key is needed to use an app or update failed due to premier version lock.",
            inner)
        {
        }
    }
}
