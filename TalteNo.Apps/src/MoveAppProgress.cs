/*
 * Immutable pair of byte counts, total and moved, for reporting the progress of an app move. The
 * constructor checks both counts with Arg.IsValid and then with Validate before setting IsValid.
 */
namespace TalteNo.Apps
{
    using System.Diagnostics.CodeAnalysis;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;
    
    public struct MoveAppProgress : IValidatedStruct
    {
        public static string Validate(BytesCount totalBytes, BytesCount movedBytes)
        {
            return null;
        }

        public BytesCount TotalBytes { get; }
        public BytesCount MovedBytes { get; }

        /// <summary>
        /// True only for values made by the constructor; default(MoveAppProgress) leaves it false.
        /// </summary>
        public bool IsValid { get; }

        public MoveAppProgress(BytesCount totalBytes, BytesCount movedBytes)
            : this()
        {
            {
                Arg.IsValid(totalBytes, nameof(totalBytes));
                Arg.IsValid(movedBytes, nameof(movedBytes));
            }
            {
                string message = Validate(totalBytes, movedBytes);
                if (message != null)
                {
                    throw new ValidationFailed(message);
                }
            }
            this.TotalBytes = totalBytes;
            this.MovedBytes = movedBytes;
            this.IsValid = true;
        }

        /// <summary>
        /// Goes back through the constructor, so the new value is checked again.
        /// </summary>
        public MoveAppProgress ModifyTotalBytes(BytesCount newTotalBytes)
        {
            return new MoveAppProgress(newTotalBytes, this.MovedBytes);
        }

        public MoveAppProgress ModifyMovedBytes(BytesCount newMovedBytes)
        {
            return new MoveAppProgress(this.TotalBytes, newMovedBytes);
        }

        public override string ToString()
        {
            // Produces {"TotalBytes" = a, "MovedBytes" = b}, where a and b are the counts' own
            // text; each tripled brace yields one literal brace.
            return $"{{{$"\"{nameof(this.TotalBytes)}\" = {this.TotalBytes}, \"{nameof(this.MovedBytes)}\" = {this.MovedBytes}"}}}";
        }
    }
}
