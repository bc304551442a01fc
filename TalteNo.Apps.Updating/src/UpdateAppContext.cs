/*
 * Holds the inputs for updating an app (the app, its remote, the target version, and an optional
 * license secret and password) as an immutable struct. The constructor checks each argument, then
 * runs Validate and throws ValidationFailed on any error it returns. Every Modify method rebuilds
 * through that constructor, so the checks rerun on each change.
 */
using TalteNo.Apps.Remote;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating
{
    public struct UpdateAppContext : IValidatedStruct
    {
        public static string Validate(App app, AppRemote appRemote, AppVersionId targetVersionId, AppLicenseSecret? licenseSecret, AppPassword? password)
        {
            return null;
        }

        public App App { get; }
        public AppRemote AppRemote { get; }
        public AppVersionId TargetVersionId { get; }
        public AppLicenseSecret? LicenseSecret { get; }
        public AppPassword? Password { get; }
        public bool IsValid { get; }

        public UpdateAppContext(App app, AppRemote appRemote, AppVersionId targetVersionId, AppLicenseSecret? licenseSecret, AppPassword? password)
        {
            // Assigns the default value first so every auto-property is definitely assigned; a
            // default instance keeps IsValid false, which sets it apart from one built here.
            this = new UpdateAppContext();

            Arg.IsNotNull(app, nameof(app));
            Arg.IsNotNull(appRemote, nameof(appRemote));
            Arg.IsValid(targetVersionId, nameof(targetVersionId));
            Arg.IsValid(licenseSecret, nameof(licenseSecret));
            Arg.IsValid(password, nameof(password));

            // A non-null string is taken as the error message; null means the arguments pass.
            var validationError = Validate(app, appRemote, targetVersionId, licenseSecret, password);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            App = app;
            AppRemote = appRemote;
            TargetVersionId = targetVersionId;
            LicenseSecret = licenseSecret;
            Password = password;

            IsValid = true;
        }

        /// <summary>
        /// Returns a new context rather than changing this one; a value that fails the
        /// constructor's checks throws instead.
        /// </summary>
        public UpdateAppContext ModifyApp(App newApp)
        {
            return new UpdateAppContext(newApp, AppRemote, TargetVersionId, LicenseSecret, Password);
        }

        public UpdateAppContext ModifyAppRemote(AppRemote newAppRemote)
        {
            return new UpdateAppContext(App, newAppRemote, TargetVersionId, LicenseSecret, Password);
        }

        public UpdateAppContext ModifyTargetVersionId(AppVersionId newTargetVersionId)
        {
            return new UpdateAppContext(App, AppRemote, newTargetVersionId, LicenseSecret, Password);
        }

        public UpdateAppContext ModifyLicenseSecret(AppLicenseSecret? newLicenseSecret)
        {
            return new UpdateAppContext(App, AppRemote, TargetVersionId, newLicenseSecret, Password);
        }

        public UpdateAppContext ModifyPassword(AppPassword? newPassword)
        {
            return new UpdateAppContext(App, AppRemote, TargetVersionId, LicenseSecret, newPassword);
        }

        public override string ToString()
        {
            // Doubled braces emit literal { and }, and doubled quotes quote each name, giving
            // {"App" = ..., ...}.
            return
                $"{{" +
                $@"""App"" = {App}, ""AppRemote"" = {AppRemote}, ""TargetVersionId"" = {TargetVersionId}, ""LicenseSecret"" = {LicenseSecret}, ""Password"" = {Password}" +
                $"}}";
        }
    }
}
