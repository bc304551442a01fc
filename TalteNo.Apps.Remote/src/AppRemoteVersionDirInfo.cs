using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote version directory info.
    /// </summary>
    public struct AppRemoteVersionDirInfo : IValidatedStruct
    {
        /// <summary>
        /// No path rule applies beyond AppPath's own validity.
        /// </summary>
        public static string Validate(AppPath path)
        {
            return null;
        }


        public AppPath Path { get; }

        /// <summary>
        /// Path is validated with Arg.IsValid before it is stored.
        /// </summary>
        public AppRemoteVersionDirInfo(AppPath path)
        {
            Arg.IsValid(path, nameof(path));

            string validationResult = Validate(path);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Path = path;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Path.
        /// </summary>
        public AppRemoteVersionDirInfo ModifyPath(AppPath newPath)
        {
            // This rebuilds through the constructor, so the new path is checked again.
            return new AppRemoteVersionDirInfo(
                path: newPath
            );
        }


        /// <summary>
        /// This is false only on a default instance.
        /// </summary>
        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Path)}\" = {Path}" + "}";
        }
    }
}
