/*
 * Describes the outcome of one stream read by its length: a length of zero marks the end of the
 * stream, and EndOfStream is the ready-made instance for that case.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public struct StreamReadResult : IValidatedStruct
    {
        public static readonly StreamReadResult EndOfStream = new StreamReadResult(new StreamReadLength(0));

        public static string Validate(StreamReadLength length)
        {
            return null;
        }

        public bool IsNotEndOfStream
        {
            get { return !IsEndOfStream; }
        }

        public bool IsEndOfStream
        {
            get { return Length == 0; }
        }

        public StreamReadLength Length { get; }

        public bool IsValid { get; }

        /// <summary>
        /// Arg.IsValid rejects a default StreamReadLength with ArgNotValid before Validate runs,
        /// and Validate itself accepts every length.
        /// </summary>
        public StreamReadResult(StreamReadLength length)
        {
            this = default(StreamReadResult);

            Arg.IsValid(length, "length");

            string error = Validate(length);

            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            Length = length;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new result and leaves this one unchanged.
        /// </summary>
        public StreamReadResult ModifyLength(StreamReadLength newLength)
        {
            return new StreamReadResult(newLength);
        }

        public override string ToString()
        {
            return "{" +
                   string.Format("\"Length\" = {0}", Length) + "}";
        }
    }
}
