using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote version file info.
    /// </summary>
    public struct AppRemoteVersionFileInfo : IValidatedStruct
    {
        /// <summary>
        /// Hash and Size are optional and may be unknown. No rule ties them to the path.
        /// </summary>
        public static string Validate(AppPath path, Hash? hash, BytesCount? size)
        {
            return null;
        }


        public AppPath Path { get; }
        public Hash? Hash { get; }

        /// <summary>
        /// File size.
        /// </summary>
        public BytesCount? Size { get; }

        /// <summary>
        /// Null hash and null size are passed to Arg.IsValid unchanged.
        /// </summary>
        public AppRemoteVersionFileInfo(AppPath path, Hash? hash, BytesCount? size)
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(hash, nameof(hash));
            Arg.IsValid(size, nameof(size));

            string validationResult = Validate(path, hash, size);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Path = path;
            Hash = hash;
            Size = size;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Path.
        /// </summary>
        public AppRemoteVersionFileInfo ModifyPath(AppPath newPath)
        {
            return new AppRemoteVersionFileInfo(
                path: newPath,
                hash: Hash,
                size: Size
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Hash.
        /// </summary>
        public AppRemoteVersionFileInfo ModifyHash(Hash? newHash)
        {
            // The hash can be cleared by passing null.
            return new AppRemoteVersionFileInfo(
                path: Path,
                hash: newHash,
                size: Size
            );
        }
        
        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Size.
        /// </summary>
        public AppRemoteVersionFileInfo ModifySize(BytesCount? newSize)
        {
            return new AppRemoteVersionFileInfo(
                path: Path,
                hash: Hash,
                size: newSize
            );
        }


        /// <summary>
        /// This is false only for a default instance.
        /// </summary>
        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Path)}\" = {Path}, \"{nameof(Hash)}\" = {Hash}, \"{nameof(Size)}\" = {Size}" + "}";
        }
    }
}
