using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote patcher info.
    /// </summary>
    public struct AppRemotePatcherInfo : IValidatedStruct
    {
        /// <summary>
        /// No rule links these settings. A null BannerInfo is allowed and means no banner is
        /// described.
        /// </summary>
        public static string Validate(AppRemotePatcherBannerInfo? bannerInfo, Text downloadSpeedUnit, bool whitelabel)
        {
            return null;
        }


        public AppRemotePatcherBannerInfo? BannerInfo { get; }
        public Text DownloadSpeedUnit { get; }
        public bool Whitelabel { get; }

        /// <summary>
        /// DownloadSpeedUnit is required and checked with Arg.IsValid. Whitelabel is a bool and has
        /// no check.
        /// </summary>
        public AppRemotePatcherInfo(AppRemotePatcherBannerInfo? bannerInfo, Text downloadSpeedUnit, bool whitelabel)
        {
            // The optional banner is checked only as far as Arg.IsValid checks a nullable value.
            Arg.IsValid(bannerInfo, nameof(bannerInfo));
            Arg.IsValid(downloadSpeedUnit, nameof(downloadSpeedUnit));

            string validationResult = Validate(bannerInfo, downloadSpeedUnit, whitelabel);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            BannerInfo = bannerInfo;
            DownloadSpeedUnit = downloadSpeedUnit;
            Whitelabel = whitelabel;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field BannerInfo.
        /// </summary>
        public AppRemotePatcherInfo ModifyBannerInfo(AppRemotePatcherBannerInfo? newBannerInfo)
        {
            // The banner can be removed by passing null, and the result still validates.
            return new AppRemotePatcherInfo(
                bannerInfo: newBannerInfo,
                downloadSpeedUnit: DownloadSpeedUnit,
                whitelabel: Whitelabel
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field DownloadSpeedUnit.
        /// </summary>
        public AppRemotePatcherInfo ModifyDownloadSpeedUnit(Text newDownloadSpeedUnit)
        {
            return new AppRemotePatcherInfo(
                bannerInfo: BannerInfo,
                downloadSpeedUnit: newDownloadSpeedUnit,
                whitelabel: Whitelabel
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Whitelabel.
        /// </summary>
        public AppRemotePatcherInfo ModifyWhitelabel(bool newWhitelabel)
        {
            return new AppRemotePatcherInfo(
                bannerInfo: BannerInfo,
                downloadSpeedUnit: DownloadSpeedUnit,
                whitelabel: newWhitelabel
            );
        }


        /// <summary>
        /// This is false only for default instances.
        /// </summary>
        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(BannerInfo)}\" = {BannerInfo}, \"{nameof(DownloadSpeedUnit)}\" = {DownloadSpeedUnit}, \"{nameof(Whitelabel)}\" = {Whitelabel}" + "}";
        }
    }
}
