/*
 * Immutable value that pairs a file's AppPath with its size, a start chunk offset and the range of
 * package chunks it covers. The constructor checks each part, runs Validate, and only then sets
 * IsValid to true. Each Modify method builds a new value through the same constructor, so every
 * copy passes the same checks.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Remote
{
    public struct FilteredAppRemotePack1FileUnpackInfo : IValidatedStruct
    {
        /// <summary>
        /// A null return means the values are accepted; the constructor throws ValidationFailed for
        /// any non-null message.
        /// </summary>
        public static string Validate(AppPath path, BytesCount size, BytesCount startChunkOffset,
            FilteredAppRemotePackageChunksRange chunksRange)
        {
            return null;
        }

        public AppPath Path { get; }
        public BytesCount Size { get; }
        public BytesCount StartChunkOffset { get; }
        public FilteredAppRemotePackageChunksRange ChunksRange { get; }
        /// <summary>
        /// A default value of this struct leaves this false, since only the constructor sets it;
        /// that is how a zero value is told apart from a constructed one.
        /// </summary>
        public bool IsValid { get; }

        public FilteredAppRemotePack1FileUnpackInfo(AppPath path, BytesCount size, BytesCount startChunkOffset,
            FilteredAppRemotePackageChunksRange chunksRange)
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(size, nameof(size));
            Arg.IsValid(startChunkOffset, nameof(startChunkOffset));
            Arg.IsValid(chunksRange, nameof(chunksRange));

            // Validate runs only after every argument has passed its own check.
            var error = Validate(path, size, startChunkOffset, chunksRange);
            if (error != null)
            {
                throw new ValidationFailed(error);
            }

            Path = path;
            Size = size;
            StartChunkOffset = startChunkOffset;
            ChunksRange = chunksRange;
            IsValid = true;
        }

        /// <summary>
        /// Properties are get-only, so changing one means building a new struct; the other three
        /// values carry over unchanged.
        /// </summary>
        public FilteredAppRemotePack1FileUnpackInfo ModifyPath(AppPath newPath)
        {
            return new FilteredAppRemotePack1FileUnpackInfo(newPath, Size, StartChunkOffset, ChunksRange);
        }

        public FilteredAppRemotePack1FileUnpackInfo ModifySize(BytesCount newSize)
        {
            return new FilteredAppRemotePack1FileUnpackInfo(Path, newSize, StartChunkOffset, ChunksRange);
        }

        public FilteredAppRemotePack1FileUnpackInfo ModifyStartChunkOffset(BytesCount newStartChunkOffset)
        {
            return new FilteredAppRemotePack1FileUnpackInfo(Path, Size, newStartChunkOffset, ChunksRange);
        }

        public FilteredAppRemotePack1FileUnpackInfo ModifyChunksRange(FilteredAppRemotePackageChunksRange newChunksRange)
        {
            return new FilteredAppRemotePack1FileUnpackInfo(Path, Size, StartChunkOffset,
                newChunksRange);
        }

        public override string ToString()
        {
            // Doubled braces in the interpolated strings print literal braces, giving text such as
            // {"Path" = ..., "Size" = ..., "StartChunkOffset" = ..., "ChunksRange" = ...}.
            return $"{{" +
                   $"\"Path\" = {Path}, " +
                   $"\"Size\" = {Size}, " +
                   $"\"StartChunkOffset\" = {StartChunkOffset}, " +
                   $"\"ChunksRange\" = {ChunksRange}" +
                   $"}}";
        }
    }
}
