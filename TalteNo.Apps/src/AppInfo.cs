/*
 * Holds the stored state of one installed app as ten optional parts: secrets, license data,
 * installed and previously installed version ids, start info, the last file-task states and an
 * unfinished file write. All parts are nullable, so a record with nothing stored yet is still
 * valid. Every instance with IsValid true comes from the one constructor: each part is checked
 * alone, then together through Validate, and only then stored. Each Modify method copies the other
 * nine parts and calls that constructor again, and ToString prints all ten parts.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    /// <summary>
    /// Immutable snapshot of an installed app's stored state; every field is nullable, so an app
    /// with nothing recorded yet is still a valid AppInfo.
    /// </summary>
    public struct AppInfo : IValidatedStruct
    {
        /// <summary>
        /// Being public and static, this lets a caller check a combination of parts without
        /// building an instance and catching ValidationFailed; the constructor passes its arguments
        /// in the same order.
        /// </summary>
        public static string Validate
        (
            AppSecret? secret,
            AppHashedSecret? hashedSecret,
            AppLicenseKey? licenseKey,
            AppEncryptedLicenseSecret? encryptedLicenseSecret,
            AppEncryptedPassword? encryptedPassword,
            AppVersionId? installedVersionId,
            AppVersionId? lastInstalledVersionId,
            AppStartInfo? startInfo,
            AppLastFilesOperationTaskState? lastFilesOperationTaskState,
            AppLastUnfinishedWriteFileDataOperationInfo? lastUnfinishedWriteFileDataOperationInfo)
        {
            // Returning null means no error. Any non-null string returned here becomes the message
            // of the ValidationFailed thrown by the constructor.
            return null;
        }

        /// <summary>
        /// The properties are get-only, so they can be set only in the constructor; a null value
        /// means that part is not recorded.
        /// </summary>
        public AppSecret? Secret { get; }
        public AppHashedSecret? HashedSecret { get; }
        public AppLicenseKey? LicenseKey { get; }
        public AppEncryptedLicenseSecret? EncryptedLicenseSecret { get; }
        public AppEncryptedPassword? EncryptedPassword { get; }
        /// <summary>
        /// InstalledVersionId and LastInstalledVersionId have the same type, so swapping their
        /// positions in a constructor call still compiles and silently exchanges the two values.
        /// </summary>
        public AppVersionId? InstalledVersionId { get; }
        public AppVersionId? LastInstalledVersionId { get; }
        public AppStartInfo? StartInfo { get; }
        public AppLastFilesOperationTaskState? LastFilesOperationTaskState { get; }
        public AppLastUnfinishedWriteFileDataOperationInfo? LastUnfinishedWriteFileDataOperationInfo { get; }

        /// <summary>
        /// On default(AppInfo) all ten parts are null and IsValid is false. Through the
        /// constructor, the same all-null parts give IsValid true, so this flag is the only way to
        /// tell the two apart.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Each non-null argument must itself be valid, then the combined Validate check runs
        /// before any property is set, so a throw leaves no half-built value.
        /// </summary>
        public AppInfo
        (
            AppSecret? secret,
            AppHashedSecret? hashedSecret,
            AppLicenseKey? licenseKey,
            AppEncryptedLicenseSecret? encryptedLicenseSecret,
            AppEncryptedPassword? encryptedPassword,
            AppVersionId? installedVersionId,
            AppVersionId? lastInstalledVersionId,
            AppStartInfo? startInfo,
            AppLastFilesOperationTaskState? lastFilesOperationTaskState,
            AppLastUnfinishedWriteFileDataOperationInfo? lastUnfinishedWriteFileDataOperationInfo)
        {
            // A struct constructor must assign every field before use; resetting to default
            // satisfies that before the checks run.
            this = default(AppInfo);

            // These per-part checks run before Validate, so Validate only ever sees parts that are
            // valid on their own.
            Arg.IsValid(secret, nameof(secret));
            Arg.IsValid(hashedSecret, nameof(hashedSecret));
            Arg.IsValid(licenseKey, nameof(licenseKey));
            Arg.IsValid(encryptedLicenseSecret, nameof(encryptedLicenseSecret));
            Arg.IsValid(encryptedPassword, nameof(encryptedPassword));
            Arg.IsValid(installedVersionId, nameof(installedVersionId));
            Arg.IsValid(lastInstalledVersionId, nameof(lastInstalledVersionId));
            Arg.IsValid(startInfo, nameof(startInfo));
            Arg.IsValid(lastFilesOperationTaskState, nameof(lastFilesOperationTaskState));
            Arg.IsValid(lastUnfinishedWriteFileDataOperationInfo, nameof(lastUnfinishedWriteFileDataOperationInfo));

            {
                // Validate currently accepts every combination, but keeping the call here means
                // rules added to it apply to every construction and every Modify call.
                string validationError = Validate(secret, hashedSecret, licenseKey, encryptedLicenseSecret, encryptedPassword, installedVersionId, lastInstalledVersionId, startInfo, lastFilesOperationTaskState, lastUnfinishedWriteFileDataOperationInfo);
                // Only a non-null message counts as a failure; an empty string would also throw.
                if (validationError != null)
                {
                    throw new ValidationFailed(validationError);
                }
            }
            Secret = secret;
            HashedSecret = hashedSecret;
            LicenseKey = licenseKey;
            EncryptedLicenseSecret = encryptedLicenseSecret;
            EncryptedPassword = encryptedPassword;
            InstalledVersionId = installedVersionId;
            LastInstalledVersionId = lastInstalledVersionId;
            StartInfo = startInfo;
            LastFilesOperationTaskState = lastFilesOperationTaskState;
            LastUnfinishedWriteFileDataOperationInfo = lastUnfinishedWriteFileDataOperationInfo;
            // IsValid is set last, after every part is stored, so it is never true while a part is
            // missing.
            IsValid = true;
        }

        /// <summary>
        /// Each Modify method rebuilds through the constructor instead of copying fields, so the
        /// changed value is validated the same way as a fresh one.
        /// </summary>
        public AppInfo ModifySecret(AppSecret? newSecret)
        {
            // The new value may be null, which clears the part: ModifySecret(null) returns a copy
            // with Secret null and the other nine parts unchanged. Called on a default instance,
            // it returns a constructed value whose IsValid is true.
            return new AppInfo(newSecret, HashedSecret, LicenseKey, EncryptedLicenseSecret, EncryptedPassword, InstalledVersionId, LastInstalledVersionId, StartInfo, LastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyHashedSecret(AppHashedSecret? newHashedSecret)
        {
            // Each Modify call passes all ten arguments in constructor order, so adding a part
            // means updating the constructor, Validate, every Modify call and ToString together.
            return new AppInfo(Secret, newHashedSecret, LicenseKey, EncryptedLicenseSecret, EncryptedPassword, InstalledVersionId, LastInstalledVersionId, StartInfo, LastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyLicenseKey(AppLicenseKey? newLicenseKey)
        {
            return new AppInfo(Secret, HashedSecret, newLicenseKey, EncryptedLicenseSecret, EncryptedPassword, InstalledVersionId, LastInstalledVersionId, StartInfo, LastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyEncryptedLicenseSecret(AppEncryptedLicenseSecret? newEncryptedLicenseSecret)
        {
            return new AppInfo(Secret, HashedSecret, LicenseKey, newEncryptedLicenseSecret, EncryptedPassword, InstalledVersionId, LastInstalledVersionId, StartInfo, LastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyEncryptedPassword(AppEncryptedPassword? newEncryptedPassword)
        {
            return new AppInfo(Secret, HashedSecret, LicenseKey, EncryptedLicenseSecret, newEncryptedPassword, InstalledVersionId, LastInstalledVersionId, StartInfo, LastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyInstalledVersionId(AppVersionId? newInstalledVersionId)
        {
            return new AppInfo(Secret, HashedSecret, LicenseKey, EncryptedLicenseSecret, EncryptedPassword, newInstalledVersionId, LastInstalledVersionId, StartInfo, LastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyLastInstalledVersionId(AppVersionId? newLastInstalledVersionId)
        {
            // Only the second version id changes here; InstalledVersionId keeps its current value,
            // and neither value is compared with the other.
            return new AppInfo(Secret, HashedSecret, LicenseKey, EncryptedLicenseSecret, EncryptedPassword, InstalledVersionId, newLastInstalledVersionId, StartInfo, LastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyStartInfo(AppStartInfo? newStartInfo)
        {
            return new AppInfo(Secret, HashedSecret, LicenseKey, EncryptedLicenseSecret, EncryptedPassword, InstalledVersionId, LastInstalledVersionId, newStartInfo, LastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyLastFilesOperationTaskState(AppLastFilesOperationTaskState? newLastFilesOperationTaskState)
        {
            return new AppInfo(Secret, HashedSecret, LicenseKey, EncryptedLicenseSecret, EncryptedPassword, InstalledVersionId, LastInstalledVersionId, StartInfo, newLastFilesOperationTaskState, LastUnfinishedWriteFileDataOperationInfo);
        }

        public AppInfo ModifyLastUnfinishedWriteFileDataOperationInfo(AppLastUnfinishedWriteFileDataOperationInfo? newLastUnfinishedWriteFileDataOperationInfo)
        {
            // The unfinished-write record can be cleared by passing null once the write is done,
            // with the rest of the state kept.
            return new AppInfo(Secret, HashedSecret, LicenseKey, EncryptedLicenseSecret, EncryptedPassword, InstalledVersionId, LastInstalledVersionId, StartInfo, LastFilesOperationTaskState, newLastUnfinishedWriteFileDataOperationInfo);
        }

        /// <summary>
        /// Secret and credential fields are printed as they are, so this text should not go to
        /// shared logs.
        /// </summary>
        public override string ToString()
        {
            // An unset nullable part prints as empty text, so a record with only LicenseKey set
            // prints "Secret" = , followed by the key text after "LicenseKey" = , and every other
            // part also shows an empty value.
            return "{" + $"\"Secret\" = {Secret}, \"HashedSecret\" = {HashedSecret}, \"LicenseKey\" = {LicenseKey}, \"EncryptedLicenseSecret\" = {EncryptedLicenseSecret}, \"EncryptedPassword\" = {EncryptedPassword}, \"InstalledVersionId\" = {InstalledVersionId}, \"LastInstalledVersionId\" = {LastInstalledVersionId}, \"StartInfo\" = {StartInfo}, \"LastFilesOperationTaskState\" = {LastFilesOperationTaskState}, \"LastUnfinishedWriteFileDataOperationInfo\" = {LastUnfinishedWriteFileDataOperationInfo}" + "}";
        }
    }
}
