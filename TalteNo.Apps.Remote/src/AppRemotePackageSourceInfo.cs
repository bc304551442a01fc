using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote content source info.
    /// </summary>
    public struct AppRemotePackageSourceInfo : IValidatedStruct
    {
        /// <summary>
        /// No rule is applied to the parts list itself, so an empty list is accepted here.
        /// </summary>
        public static string Validate(ImmutableArray<AppRemotePackageSourcePartInfo> partsInfo)
        {
            return null;
        }


        /// <summary>
        /// Parts of the package.
        /// </summary>
        public ImmutableArray<AppRemotePackageSourcePartInfo> PartsInfo { get; }

        /// <summary>
        /// The parts are checked with Arg.IsValid before they are stored. Their order is kept as
        /// given.
        /// </summary>
        public AppRemotePackageSourceInfo(ImmutableArray<AppRemotePackageSourcePartInfo> partsInfo)
        {
            Arg.IsValid(partsInfo, nameof(partsInfo));

            string validationResult = Validate(partsInfo);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            PartsInfo = partsInfo;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field PartsInfo.
        /// </summary>
        public AppRemotePackageSourceInfo ModifyPartsInfo(ImmutableArray<AppRemotePackageSourcePartInfo> newPartsInfo)
        {
            return new AppRemotePackageSourceInfo(
                partsInfo: newPartsInfo
            );
        }


        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(PartsInfo)}\" = {PartsInfo}" + "}";
        }
    }
}
