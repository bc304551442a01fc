/*
 * Defines the error for a blocked license key, keeping that key so handlers can tell which key was
 * rejected.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    public class BlockedAppLicenseKey : FunctionException
    {
        public BlockedAppLicenseKey(AppLicenseKey licenseKey, System.Exception inner = null) : base(string.Format(
            "{0} is blocked.",
            licenseKey), inner)
        {
            LicenseKey = licenseKey;
        }

        public AppLicenseKey LicenseKey { get; }
    }
}
