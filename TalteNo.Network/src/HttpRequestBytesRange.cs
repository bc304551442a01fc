using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    /// <summary>
    /// The bytes of a resource to request; Start and End are both inclusive, and a null End means
    /// to the end of the resource. default(HttpRequestBytesRange) has IsValid false.
    /// </summary>
    public struct HttpRequestBytesRange : IValidatedStruct
    {
        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>Null if value is valid, error message if value is invalid.</returns>
        public static string Validate(long start, long? end)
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

        public long? End { get; }

        public bool IsValid { get; }

        public HttpRequestBytesRange(long start, long? end)
        {
            var validationFailure = Validate(start, end);
            if (validationFailure != null)
            {
                throw new ValidationFailed(validationFailure);
            }

            Start = start;
            End = end;
            IsValid = true;
        }

        public override string ToString()
        {
            return "{" + $"\"Start\" = {Start}, \"End\" = {End}" + "}";
        }
    }
}
