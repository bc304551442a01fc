using TalteNo.Core.CSharp;
using TalteNo.Network;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote patcher banner info.
    /// </summary>
    public struct AppRemotePatcherBannerInfo : IValidatedStruct
    {
        /// <summary>
        /// Zero is accepted for both width and height. Only negative values are rejected.
        /// </summary>
        public static string Validate(HttpAddress url, int width, int height)
        {
            if(width < 0)
            {
                return "Width cannot be less or equal to 0.";
            }

            if (height < 0)
            {
                return "Height cannot be less or equal to 0.";
            }

            return null;
        }


        public HttpAddress Url { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Width and height are plain ints, so they are not passed to Arg.IsValid. Only Validate's
        /// sign checks apply to them.
        /// </summary>
        public AppRemotePatcherBannerInfo(HttpAddress url, int width, int height)
        {
            Arg.IsValid(url, nameof(url));

            string validationResult = Validate(url, width, height);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Url = url;
            Width = width;
            Height = height;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Url.
        /// </summary>
        public AppRemotePatcherBannerInfo ModifyUrl(HttpAddress newUrl)
        {
            return new AppRemotePatcherBannerInfo(
                url: newUrl,
                width: Width,
                height: Height
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Width.
        /// </summary>
        public AppRemotePatcherBannerInfo ModifyWidth(int newWidth)
        {
            // A negative new width throws ValidationFailed.
            return new AppRemotePatcherBannerInfo(
                url: Url,
                width: newWidth,
                height: Height
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Height.
        /// </summary>
        public AppRemotePatcherBannerInfo ModifyHeight(int newHeight)
        {
            return new AppRemotePatcherBannerInfo(
                url: Url,
                width: Width,
                height: newHeight
            );
        }


        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Url)}\" = {Url}, \"{nameof(Width)}\" = {Width}, \"{nameof(Height)}\" = {Height}" + "}";
        }
    }
}
