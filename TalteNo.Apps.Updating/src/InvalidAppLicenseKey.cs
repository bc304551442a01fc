/*
 * Signals that a license key was rejected; it keeps the key and includes it in the exception
 * message.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    public class InvalidAppLicenseKey : FunctionException
    {
        public AppLicenseKey LicenseKey { get; }

        public InvalidAppLicenseKey(AppLicenseKey licenseKey, System.Exception inner = null)
            : base($"{licenseKey} is not valid.", inner)
        {
            LicenseKey = licenseKey;
        }
    }
}
