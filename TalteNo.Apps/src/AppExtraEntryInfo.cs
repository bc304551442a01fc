using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Represents the meta information about app extra file or directory.
    /// Use this structure to prevent bugs caused by passing data in a wrong order.
    /// </summary>
    public struct AppExtraEntryInfo : IValidatedStruct
    {
        /// <summary>
        /// Validates the data stored in the structure.
        /// </summary>
        public static string Validate(Path path)
        {
            return null;
        }

        /// <summary>
        /// Gets the path of an app extra file or directory.
        /// </summary>
        public Path Path { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Creates a new instance of an AppExtraEntryInfo structure.
        /// </summary>
        public AppExtraEntryInfo(Path path)
        {
            // Resetting this first means every auto-property is assigned before the constructor
            // returns, as struct rules require.
            this = new AppExtraEntryInfo();

            // An invalid path is rejected before the struct-level validation runs.
            Arg.IsValid(path, nameof(path));

            var validationError = AppExtraEntryInfo.Validate(path);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            Path = path;

            // IsValid stays false on a default instance and is set only when the checks pass.
            IsValid = true;
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppExtraEntryInfo ModifyPath(Path newPath)
        {
            // This returns a new, checked instance; the current value is never changed.
            return new AppExtraEntryInfo(newPath);
        }

        /// <summary>
        /// Gets the string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            // Output looks like {"Path" = x}.
            return "{" + $"\"Path\" = {Path}" + "}";
        }

    }
}
