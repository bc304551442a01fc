/*
 * An immutable value that pairs a byte signature with the offset where it must appear.
 * Construction validates the offset and sets IsValid. The Modify methods return new values instead
 * of changing the receiver.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    public struct MagicBytes : IValidatedStruct
    {
        public static string Validate(ImmutableArray<byte> bytes, BytesCount offset)
        {
            return null;
        }

        public ImmutableArray<byte> Bytes { get; }
        public BytesCount Offset { get; }
        public bool IsValid { get; }

        public MagicBytes(ImmutableArray<byte> bytes, BytesCount offset)
        {
            Arg.IsValid(offset, nameof(offset));

            string validationResult = Validate(bytes, offset);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Bytes = bytes;
            Offset = offset;

            // Set last, so it is true only for values built by this constructor;
            // default(MagicBytes) has IsValid false.
            IsValid = true;
        }

        public MagicBytes ModifyBytes(ImmutableArray<byte> newBytes)
        {
            return new MagicBytes(newBytes, Offset);
        }

        public MagicBytes ModifyOffset(BytesCount newOffset)
        {
            return new MagicBytes(Bytes, newOffset);
        }

        public override string ToString()
        {
            return "{" + string.Format(@"""Bytes"" = {0}, ""Offset"" = {1}", Bytes, Offset) + "}";
        }
    }
}
