/*
 * Immutable, validated pair of chunk indices in which neither index is negative and
 * StartChunkIndex never exceeds EndChunkIndex. The constructor rejects anything else with
 * ValidationFailed, and the Modify methods rebuild through it.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct FilteredAppRemotePackageChunksRange : IValidatedStruct
    {
        /// <summary>
        /// Checks run in order and the first failure wins: (-1, 4) reports the start message, (5,
        /// 2) reports the ordering message, and (3, 3) is accepted, so a range of one index is
        /// allowed.
        /// </summary>
        public static string Validate(long startChunkIndex, long endChunkIndex)
        {
            if (startChunkIndex < 0)
            {
                return "startChunkIndex cannot be less than zero.";
            }

            if (endChunkIndex < 0)
            {
                return "endChunkIndex cannot be less than zero.";
            }

            if (endChunkIndex < startChunkIndex)
            {
                return "endChunkIndex cannot be less than startChunkIndex.";
            }

            return null;
        }

        public long StartChunkIndex { get; }
        public long EndChunkIndex { get; }
        /// <summary>
        /// False only for default values, since the constructor sets it after validation passes.
        /// </summary>
        public bool IsValid { get; }

        public FilteredAppRemotePackageChunksRange(long startChunkIndex, long endChunkIndex)
        {
            var error = Validate(startChunkIndex, endChunkIndex);
            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            StartChunkIndex = startChunkIndex;
            EndChunkIndex = endChunkIndex;
            IsValid = true;
        }

        public FilteredAppRemotePackageChunksRange ModifyStartChunkIndex(long newStartChunkIndex)
        {
            return new FilteredAppRemotePackageChunksRange(newStartChunkIndex, EndChunkIndex);
        }

        /// <summary>
        /// Rebuilding through the constructor revalidates, so moving the end of (4, 6) to 3 throws
        /// ValidationFailed.
        /// </summary>
        public FilteredAppRemotePackageChunksRange ModifyEndChunkIndex(long newEndChunkIndex)
        {
            return new FilteredAppRemotePackageChunksRange(StartChunkIndex, newEndChunkIndex);
        }

        public override string ToString()
        {
            // Produces text such as {"StartChunkIndex" = 2, "EndChunkIndex" = 5}.
            return $"{{" +
                   $"\"StartChunkIndex\" = {StartChunkIndex}, " +
                   $"\"EndChunkIndex\" = {EndChunkIndex}" +
                   $"}}";
        }
    }
}
