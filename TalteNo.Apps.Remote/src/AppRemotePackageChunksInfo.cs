/*
 * Describes a package's chunks as a BytesCount size together with an array of Hash values, held in
 * an immutable validated struct. The constructor checks both arguments with Arg.IsValid, calls
 * Validate, and only then stores them and sets IsValid.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO.Hashing;
    using TalteNo.Core.IO;

    public struct AppRemotePackageChunksInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so nothing ties the number of hashes to the size and an
        /// empty hash array is accepted.
        /// </summary>
        public static string Validate(BytesCount size, ImmutableArray<Hash> hashes)
        {
            return null;
        }

        public AppRemotePackageChunksInfo(BytesCount size, ImmutableArray<Hash> hashes)
            : this()
        {
            Arg.IsValid(size, nameof(size));
            Arg.IsValid(hashes, nameof(hashes));

            string errorMessage = Validate(size, hashes);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            Size = size;
            Hashes = hashes;

            IsValid = true;
        }

        public BytesCount Size { get; }
        public ImmutableArray<Hash> Hashes { get; }

        public bool IsValid { get; }

        public AppRemotePackageChunksInfo ModifySize(BytesCount newSize)
        {
            return new AppRemotePackageChunksInfo(newSize, Hashes);
        }

        /// <summary>
        /// Keeps Size and stores the new array as given, running the constructor checks again.
        /// </summary>
        public AppRemotePackageChunksInfo ModifyHashes(ImmutableArray<Hash> newHashes)
        {
            return new AppRemotePackageChunksInfo(Size, newHashes);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Size)}\" = {Size}, \"{nameof(Hashes)}\" = {Hashes}" + "}";
        }
    }
}
