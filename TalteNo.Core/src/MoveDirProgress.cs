/*
 * Immutable pair of total and moved byte counts that describes a move's progress and is checked
 * when constructed.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO {

    public struct MoveDirProgress : IValidatedStruct {
        /// <summary>
        /// Accepts every pair, so construction fails only when an argument is itself invalid, and
        /// moved bytes may exceed the total.
        /// </summary>
        public static string Validate(BytesCount totalBytes, BytesCount movedBytes) {
            return null;
        }

        public BytesCount TotalBytes {
            get;
        }
        public BytesCount MovedBytes {
            get;
        }

        public bool IsValid {
            get;
        }

        public MoveDirProgress(BytesCount totalBytes, BytesCount movedBytes) {
            Arg.IsValid(totalBytes, nameof(totalBytes));
            Arg.IsValid(movedBytes, nameof(movedBytes));
            var validationError = Validate(totalBytes, movedBytes);
            if (validationError != null) {
                throw new ValidationFailed(validationError);
            }
            TotalBytes = totalBytes;
            MovedBytes = movedBytes;
            // A default-initialized struct skips this constructor and so reports IsValid as false.
            IsValid = true;
        }

        /// <summary>
        /// Both modifiers return a new value built through the constructor, so the replacement
        /// count is validated again.
        /// </summary>
        public MoveDirProgress ModifyTotalBytes(BytesCount newTotalBytes) {
            return new MoveDirProgress(newTotalBytes, MovedBytes);
        }

        public MoveDirProgress ModifyMovedBytes(BytesCount newMovedBytes) {
            return new MoveDirProgress(TotalBytes, newMovedBytes);
        }

        public override string ToString() {
            // Produces text such as {"TotalBytes" = 100, "MovedBytes" = 40}, using each count's
            // own ToString.
            return $"{{" + $"\"{nameof(TotalBytes)}\" = {TotalBytes}, \"{nameof(MovedBytes)}\" = {MovedBytes}" + $"}}";
        }
    }
}
