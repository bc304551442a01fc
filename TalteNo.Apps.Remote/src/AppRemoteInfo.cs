/*
 * Holds an app remote's settings as an immutable validated struct: an optional name, three
 * requirement flags, an optional lowest version that has a diff, and patcher info. The constructor
 * runs Arg.IsValid on the three non-flag values, then Validate, and only then stores all six
 * values and sets IsValid. Each Modify method copies the other five values into a new instance
 * built by the same constructor, so one changed setting is checked again with the rest.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemoteInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so no combination of flags is rejected and no rule links
        /// LowestVersionWithDiffId to the other values.
        /// </summary>
        public static string Validate(Text? name, bool isLicenseSecretRequired, bool isAuthTokenRequired, bool isPasswordRequired, AppVersionId? lowestVersionWithDiffId, AppRemotePatcherInfo patcherInfo)
        {
            return null;
        }

        public AppRemoteInfo(Text? name, bool isLicenseSecretRequired, bool isAuthTokenRequired, bool isPasswordRequired, AppVersionId? lowestVersionWithDiffId, AppRemotePatcherInfo patcherInfo)
            : this()
        {
            // Only name, lowestVersionWithDiffId and patcherInfo go through Arg.IsValid. The three
            // bool flags reach Validate unchecked.
            Arg.IsValid(name, nameof(name));
            Arg.IsValid(lowestVersionWithDiffId, nameof(lowestVersionWithDiffId));
            Arg.IsValid(patcherInfo, nameof(patcherInfo));

            string errorMessage = Validate(name, isLicenseSecretRequired, isAuthTokenRequired, isPasswordRequired, lowestVersionWithDiffId, patcherInfo);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            Name = name;
            IsLicenseSecretRequired = isLicenseSecretRequired;
            IsAuthTokenRequired = isAuthTokenRequired;
            IsPasswordRequired = isPasswordRequired;
            LowestVersionWithDiffId = lowestVersionWithDiffId;
            PatcherInfo = patcherInfo;

            IsValid = true;
        }

        /// <summary>
        /// Nullable, so a remote may have no name.
        /// </summary>
        public Text? Name { get; }
        public bool IsLicenseSecretRequired { get; }
        public bool IsAuthTokenRequired { get; }
        public bool IsPasswordRequired { get; }
        /// <summary>
        /// Nullable, so a remote may carry no lowest version with a diff.
        /// </summary>
        public AppVersionId? LowestVersionWithDiffId { get; }
        public AppRemotePatcherInfo PatcherInfo { get; }

        public bool IsValid { get; }

        /// <summary>
        /// All six Modify methods pass every value by position. A new field has to be added to each
        /// of these calls, to the constructor and to ToString.
        /// </summary>
        public AppRemoteInfo ModifyName(Text? newName)
        {
            return new AppRemoteInfo(newName, IsLicenseSecretRequired, IsAuthTokenRequired, IsPasswordRequired, LowestVersionWithDiffId, PatcherInfo);
        }

        public AppRemoteInfo ModifyIsLicenseSecretRequired(bool newIsLicenseSecretRequired)
        {
            return new AppRemoteInfo(Name, newIsLicenseSecretRequired, IsAuthTokenRequired, IsPasswordRequired, LowestVersionWithDiffId, PatcherInfo);
        }

        public AppRemoteInfo ModifyIsAuthTokenRequired(bool newIsAuthTokenRequired)
        {
            return new AppRemoteInfo(Name, IsLicenseSecretRequired, newIsAuthTokenRequired, IsPasswordRequired, LowestVersionWithDiffId, PatcherInfo);
        }

        public AppRemoteInfo ModifyIsPasswordRequired(bool newIsPasswordRequired)
        {
            return new AppRemoteInfo(Name, IsLicenseSecretRequired, IsAuthTokenRequired, newIsPasswordRequired, LowestVersionWithDiffId, PatcherInfo);
        }

        public AppRemoteInfo ModifyLowestVersionWithDiffId(AppVersionId? newLowestVersionWithDiffId)
        {
            return new AppRemoteInfo(Name, IsLicenseSecretRequired, IsAuthTokenRequired, IsPasswordRequired, newLowestVersionWithDiffId, PatcherInfo);
        }

        public AppRemoteInfo ModifyPatcherInfo(AppRemotePatcherInfo newPatcherInfo)
        {
            return new AppRemoteInfo(Name, IsLicenseSecretRequired, IsAuthTokenRequired, IsPasswordRequired, LowestVersionWithDiffId, newPatcherInfo);
        }

        public override string ToString()
        {
            // A null Name or LowestVersionWithDiffId is written as an empty value, for example
            // {"Name" = , "IsLicenseSecretRequired" = False, ...}.
            return "{" + $"\"{nameof(Name)}\" = {Name}, \"{nameof(IsLicenseSecretRequired)}\" = {IsLicenseSecretRequired}, \"{nameof(IsAuthTokenRequired)}\" = {IsAuthTokenRequired}, \"{nameof(IsPasswordRequired)}\" = {IsPasswordRequired}, \"{nameof(LowestVersionWithDiffId)}\" = {LowestVersionWithDiffId}, \"{nameof(PatcherInfo)}\" = {PatcherInfo}" + "}";
        }
    }
}
