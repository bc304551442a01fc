/*
 * Describes one file inside a Pack1 package: its AppPath plus an offset and a size given as
 * BytesCount. It is an immutable validated struct. The constructor checks each argument with
 * Arg.IsValid, then calls Validate, and only then stores them and sets IsValid. Each Modify method
 * replaces one value and rebuilds through that constructor.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;
    using TalteNo.Core;

    public struct AppRemotePack1FileUnpackInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so no relation between offset and size, such as an upper
        /// bound, is checked here.
        /// </summary>
        public static string Validate(AppPath path, BytesCount offset, BytesCount size)
        {
            return null;
        }

        public AppRemotePack1FileUnpackInfo(AppPath path, BytesCount offset, BytesCount size)
            : this()
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(offset, nameof(offset));
            Arg.IsValid(size, nameof(size));

            string errorMessage = Validate(path, offset, size);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            Path = path;
            Offset = offset;
            Size = size;

            IsValid = true;
        }

        public AppPath Path { get; }

        /// <summary>
        /// Stored exactly as given. This type does not say which point the offset is counted from.
        /// </summary>
        public BytesCount Offset { get; }

        public BytesCount Size { get; }

        public bool IsValid { get; }

        public AppRemotePack1FileUnpackInfo ModifyPath(AppPath newPath)
        {
            return new AppRemotePack1FileUnpackInfo(newPath, Offset, Size);
        }

        public AppRemotePack1FileUnpackInfo ModifyOffset(BytesCount newOffset)
        {
            return new AppRemotePack1FileUnpackInfo(Path, newOffset, Size);
        }

        /// <summary>
        /// Path and Offset are kept. Only the size changes, and all three values are checked again.
        /// </summary>
        public AppRemotePack1FileUnpackInfo ModifySize(BytesCount newSize)
        {
            return new AppRemotePack1FileUnpackInfo(Path, Offset, newSize);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Path)}\" = {Path}, \"{nameof(Offset)}\" = {Offset}, \"{nameof(Size)}\" = {Size}" + "}";
        }
    }
}
