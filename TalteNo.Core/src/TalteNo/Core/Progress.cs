using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core
{
    /// <summary>
    /// Describes percentage. In value must be in 0.0 - 1.0 range.
    /// </summary>
    public struct Progress : IValidatedStruct
    {
        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>
        /// Null if value is valid, error message if value is invalid.
        /// </returns>
        public static string Validate(double percentage)
        {
            // Both bounds are inclusive, so 0.0 and 1.0 are valid while -0.1 or 1.5 are rejected.
            if (percentage < 0.0 || percentage > 1.0)
            {
                return "Percentage cannot be outside of 0.0 - 1.0 range.";
            }

            return null;
        }

        public double Percentage { get; }

        public bool IsValid { get; }

        public Progress(double percentage) : this()
        {
            string validationResult = Validate(percentage);
            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Percentage = percentage;
            // A default(Progress) never runs this constructor, so it keeps IsValid false and
            // Percentage 0.0.
            IsValid = true;
        }

        /// <summary>
        /// Allows modification of Percentage of this object producing copy of it.
        /// </summary>
        /// <returns>Copy of this object with new Percentage</returns>
        public Progress ModifyPercentage(double newPercentage)
        {
            // This goes through the constructor, so an out-of-range value throws ValidationFailed
            // instead of returning a copy.
            return new Progress(newPercentage);
        }

        public override string ToString()
        {
            return "{" +
                string.Format("\"Percentage\" = {0}", Percentage) +
                "}";
        }
    }
}
