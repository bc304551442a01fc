using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Describes a range of bytes; Start and End are both inclusive, Start is not negative and End
    /// is not less than Start.
    /// </summary>
    public struct BytesRange : IValidatedStruct
    {
        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>Null if value is valid, error message if value is invalid.</returns>
        public static string Validate(long start, long end)
        {
            if (start < 0)
            {
                return "Start cannot be less than zero.";
            }

            if (end < start)
            {
                return "End cannot be less than start.";
            }

            return null;
        }

        public long Start { get; }

        public long End { get; }

        public bool IsValid { get; }

        public BytesRange(long start, long end) : this()
        {
            string validationResult = Validate(start, end);
            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Start = start;
            End = end;
            IsValid = true;
        }

        public override string ToString()
        {
            return Start + "-" + End;
        }
    }
}
