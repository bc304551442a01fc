/*
 * Represents a package file that is either a data file or a patch file, never both and never
 * neither. The constructor checks each nullable part with Arg.IsValid, then calls Validate, which
 * enforces that exactly one part is present. The implicit conversions wrap a single part. Path
 * then reads the path of whichever part is set.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemotePackageFileInfo : IValidatedStruct
    {
        /// <summary>
        /// Worked cases: data only or patch only returns null. Neither returns "Must contain at
        /// least one value.". Both returns "Cannot contain both values.".
        /// </summary>
        public static string Validate(AppRemotePackageDataFileInfo? dataFileInfo, AppRemotePackagePatchFileInfo? patchFileInfo)
        {
            if (!dataFileInfo.HasValue && !patchFileInfo.HasValue)
            {
                return "Must contain at least one value.";
            }
            if (dataFileInfo.HasValue && patchFileInfo.HasValue)
            {
                return "Cannot contain both values.";
            }

            return null;
        }

        /// <summary>
        /// Allows an AppRemotePackageDataFileInfo to be used where an AppRemotePackageFileInfo is
        /// expected. The patch part is left null.
        /// </summary>
        public static implicit operator AppRemotePackageFileInfo(AppRemotePackageDataFileInfo value)
        {
            return new AppRemotePackageFileInfo(value, default(AppRemotePackagePatchFileInfo?));
        }

        public static implicit operator AppRemotePackageFileInfo(AppRemotePackagePatchFileInfo value)
        {
            return new AppRemotePackageFileInfo(default(AppRemotePackageDataFileInfo?), value);
        }

        public AppRemotePackageFileInfo(AppRemotePackageDataFileInfo? dataFileInfo, AppRemotePackagePatchFileInfo? patchFileInfo)
            : this()
        {
            Arg.IsValid(dataFileInfo, nameof(dataFileInfo));
            Arg.IsValid(patchFileInfo, nameof(patchFileInfo));

            string errorMessage = Validate(dataFileInfo, patchFileInfo);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            DataFileInfo = dataFileInfo;
            PatchFileInfo = patchFileInfo;

            IsValid = true;
        }

        public AppPath Path
        {
            get
            {
                // The data part is tested first. Because the constructor allows only one part, at
                // most one branch can match in a constructed instance.
                if (DataFileInfo != null)
                {
                    return DataFileInfo.Value.Path;
                }
                else if (PatchFileInfo != null)
                {
                    return PatchFileInfo.Value.Path;
                }
                else
                {
                    // Reached only when neither part is set, which happens for a default instance
                    // that never ran the constructor.
                    throw new UnpredictedCondition($"Invalid values");
                }
            }
        }

        public AppRemotePackageDataFileInfo? DataFileInfo { get; }

        public AppRemotePackagePatchFileInfo? PatchFileInfo { get; }

        public bool IsValid { get; }

        /// <summary>
        /// The other part is carried over. On an instance that holds a patch, ModifyDataFileInfo(x)
        /// therefore fails with "Cannot contain both values.", and ModifyDataFileInfo(null) on a
        /// data instance fails with "Must contain at least one value.". To switch kinds, build a
        /// new instance or use an implicit conversion.
        /// </summary>
        public AppRemotePackageFileInfo ModifyDataFileInfo(AppRemotePackageDataFileInfo? newDataFileInfo)
        {
            return new AppRemotePackageFileInfo(newDataFileInfo, PatchFileInfo);
        }

        public AppRemotePackageFileInfo ModifyPatchFileInfo(AppRemotePackagePatchFileInfo? newPatchFileInfo)
        {
            return new AppRemotePackageFileInfo(DataFileInfo, newPatchFileInfo);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(DataFileInfo)}\" = {DataFileInfo}, \"{nameof(PatchFileInfo)}\" = {PatchFileInfo}" + "}";
        }
    }
}
