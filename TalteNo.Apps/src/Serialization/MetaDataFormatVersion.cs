/*
 * Holds a major.minor.patch format version whose parts are never negative once built through the
 * constructor. IsValid tells a constructed value apart from default(MetaDataFormatVersion), which
 * is 0.0.0 with IsValid false.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public struct MetaDataFormatVersion : IValidatedStruct
    {
        /// <summary>
        /// Returns the message of the first rule that fails, checking major, minor and patch in
        /// that order, or null when all three are 0 or more.
        /// </summary>
        public static string Validate(
            int major,
            int minor,
            int patch)
        {
            if (major < 0)
            {
                return "Major must be equal to 0 or more.";
            }
            if (minor < 0)
            {
                return "Minor must be equal to 0 or more.";
            }
            if (patch < 0)
            {
                return "Patch must be equal to 0 or more.";
            }
            return null;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }

        public bool IsValid { get; }

        public MetaDataFormatVersion(
            int major,
            int minor,
            int patch)
        {
            // Clears every field first so the struct is fully assigned before the auto-properties
            // are set.
            this = default(MetaDataFormatVersion);
            string error = Validate(major, minor, patch);
            if (error != null)
            {
                throw new ValidationFailed(error);
            }
            Major = major;
            Minor = minor;
            Patch = patch;
            IsValid = true;
        }

        /// <summary>
        /// Each Modify method builds a new value through the constructor, so a negative part throws
        /// ValidationFailed and the original value stays unchanged.
        /// </summary>
        public MetaDataFormatVersion ModifyMajor(int newMajor)
        {
            return new MetaDataFormatVersion(newMajor, Minor, Patch);
        }

        public MetaDataFormatVersion ModifyMinor(int newMinor)
        {
            return new MetaDataFormatVersion(Major, newMinor, Patch);
        }

        public MetaDataFormatVersion ModifyPatch(int newPatch)
        {
            return new MetaDataFormatVersion(Major, Minor, newPatch);
        }

        /// <summary>
        /// For 2.1.0 this gives {"Major" = 2, "Minor" = 1, "Patch" = 0}.
        /// </summary>
        public override string ToString()
        {
            return $"{{" +
                   $"\"Major\" = {Major}, \"Minor\" = {Minor}, \"Patch\" = {Patch}" +
                   $"}}";
        }
    }
}
