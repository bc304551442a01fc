/*
 * Holds exactly one of two unpack descriptions, pack1 or zip, and refuses construction in any
 * other case. The constructor first checks each optional part with Arg.IsValid, then Validate
 * applies the one-of-two rule, and a non-null message is thrown as ValidationFailed before any
 * property is set. The implicit conversions build a one-sided instance from either part. The
 * Modify methods rebuild through the same constructor, so every copy passes the same checks.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote package unpack info.
    /// </summary>
    public struct AppRemotePackageUnpackInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null when valid, otherwise the error text. The both-set case is tested before
        /// the neither-set case, so each input gets exactly one message.
        /// </summary>
        public static string Validate(AppRemotePack1UnpackInfo? pack1Info, AppRemoteZipUnpackInfo? zipInfo)
        {
            if(pack1Info != null && zipInfo != null)
            {
                return "Only one value can be provided.";
            }
            
            if(pack1Info == null && zipInfo == null)
            {
                return "At least one value must be provided.";
            }

            return null;
        }

        
        public static implicit operator AppRemotePackageUnpackInfo(AppRemotePack1UnpackInfo value)
        {
            return new AppRemotePackageUnpackInfo(pack1Info: value, zipInfo: null);
        }

        public static implicit operator AppRemotePackageUnpackInfo(AppRemoteZipUnpackInfo value)
        {
            return new AppRemotePackageUnpackInfo(pack1Info: null, zipInfo: value);
        }


        public AppRemotePack1UnpackInfo? Pack1Info { get; }
        public AppRemoteZipUnpackInfo? ZipInfo { get; }

        public AppRemotePackageUnpackInfo(AppRemotePack1UnpackInfo? pack1Info, AppRemoteZipUnpackInfo? zipInfo)
        {
            Arg.IsValid(pack1Info, nameof(pack1Info));
            Arg.IsValid(zipInfo, nameof(zipInfo));

            string validationResult = Validate(pack1Info, zipInfo);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Pack1Info = pack1Info;
            ZipInfo = zipInfo;
            // A default(AppRemotePackageUnpackInfo) never runs this constructor, so it keeps
            // IsValid false with both parts null.
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Pack1Info.
        /// </summary>
        public AppRemotePackageUnpackInfo ModifyPack1Info(AppRemotePack1UnpackInfo? newPack1Info)
        {
            // Only one side is replaced and the other is kept. On a zip instance, a non-null
            // newPack1Info leaves both set and throws, and on a pack1 instance, null leaves
            // neither set and throws. To change kind, use an implicit conversion or the
            // constructor.
            return new AppRemotePackageUnpackInfo(
                pack1Info: newPack1Info,
                zipInfo: ZipInfo
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field ZipInfo.
        /// </summary>
        public AppRemotePackageUnpackInfo ModifyZipInfo(AppRemoteZipUnpackInfo? newZipInfo)
        {
            return new AppRemotePackageUnpackInfo(
                pack1Info: Pack1Info,
                zipInfo: newZipInfo
            );
        }


        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Pack1Info)}\" = {Pack1Info}, \"{nameof(ZipInfo)}\" = {ZipInfo}" + "}";
        }
    }
}
