using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// Describes array buffer with range established from offset - index of first element inclusive - and 
    /// length which express amount of valid elements inside this buffer beginning from offset index.
    /// </summary>
    /// <typeparam name="T">Type of the data.</typeparam>
    public struct Buffer<T> : IValidatedStruct 
    {
        /// <summary>
        /// Validates value.
        /// </summary>
        /// <returns>Null if value is valid, error message if value is invalid.</returns>
        public static string Validate(T[] array, BufferOffset offset, BufferLength length)
        {
            // The subtraction avoids overflowing offset + length. An array of 10 with offset 4
            // allows lengths 1 to 6, and 7 fails. An offset past the end gives a negative
            // difference and also fails.
            if (array.Length - offset.Value < length.Value)
            {
                return "Offset and Length mark unreachable range inside Array.";
            }
            else
            {
                return null;
            }
        }

        public static Buffer<T> CreateOfLength(BufferLength length)
        {
            // Length is at least 1, so the created array is never empty.
            Assert.IsValid(length);

            return new Buffer<T>(
                new T[length],
                new BufferOffset(0),
                length);
        }

        public T[] Array { get; }

        public BufferOffset Offset { get; }

        public BufferLength Length { get; }

        public bool IsValid { get; }

        /// <summary>
        /// The array is stored by reference, not copied; every Buffer over the same array sees the
        /// same elements.
        /// </summary>
        public Buffer(T[] array, BufferOffset offset, BufferLength length) : this()
        {
            // The null check must precede Validate, which reads array.Length.
            Arg.IsNotNull(array, nameof(array));
            Arg.IsValid(offset, nameof(offset));
            Arg.IsValid(length, nameof(length));

            string validationResult = Validate(array, offset, length);
            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Array = array;
            Offset = offset;
            Length = length;
            IsValid = true;
        }

        /// <summary>
        /// Allows modification of Array of this object producing copy of it.
        /// </summary>
        /// <returns>Copy of this object with new Array</returns>
        public Buffer<T> ModifyArray(T[] newArray)
        {
            // Validation is re-run against the new array, so a shorter array can make the same
            // offset and length throw ValidationFailed.
            return new Buffer<T>(
                newArray,
                Offset,
                Length);
        }

        /// <summary>
        /// Allows modification of Offset of this object producing copy of it.
        /// </summary>
        /// <returns>Copy of this object with new Offset</returns>
        public Buffer<T> ModifyOffset(BufferOffset newOffset)
        {
            return new Buffer<T>(
                Array,
                newOffset,
                Length);
        }

        /// <summary>
        /// Allows modification of Length of this object producing copy of it.
        /// </summary>
        /// <returns>Copy of this object with new Length</returns>
        public Buffer<T> ModifyLength(BufferLength newLength)
        {
            return new Buffer<T>(
                Array,
                Offset,
                newLength);
        }

        public override string ToString()
        {
            return "{" +
                string.Format("\"Array\" = {0}, \"Offset\" = {1}, \"Length\" = {2}", Array, Offset, Length) +
                "}";
        }
    }
}
