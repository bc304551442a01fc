/*
 * Gathers what is needed to unpack a Pack1 package: the file entries, the encryption setting, the
 * compression method and the password, held as an immutable validated struct. The constructor runs
 * Arg.IsValid on three of the four arguments, then Validate, then stores all four and sets
 * IsValid. Modify methods replace one value, keep the rest and rebuild through the constructor.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemotePack1UnpackInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so an empty FilesInfo array is accepted, and so is any
        /// compression method.
        /// </summary>
        public static string Validate(ImmutableArray<AppRemotePack1FileUnpackInfo> filesInfo, AppRemotePack1Encryption encryption, AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password)
        {
            return null;
        }

        public AppRemotePack1UnpackInfo(ImmutableArray<AppRemotePack1FileUnpackInfo> filesInfo, AppRemotePack1Encryption encryption, AppRemotePack1CompressionMethod compressionMethod, AppRemotePack1UnpackPassword password)
            : this()
        {
            // compressionMethod has no Arg.IsValid call and reaches Validate unchecked.
            Arg.IsValid(filesInfo, nameof(filesInfo));
            Arg.IsValid(encryption, nameof(encryption));
            Arg.IsValid(password, nameof(password));

            string errorMessage = Validate(filesInfo, encryption, compressionMethod, password);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            FilesInfo = filesInfo;
            Encryption = encryption;
            // Stored as given. This struct attaches no meaning to the method value.
            CompressionMethod = compressionMethod;
            Password = password;

            IsValid = true;
        }

        public ImmutableArray<AppRemotePack1FileUnpackInfo> FilesInfo { get; }
        public AppRemotePack1Encryption Encryption { get; }
        public AppRemotePack1CompressionMethod CompressionMethod { get; }
        public AppRemotePack1UnpackPassword Password { get; }

        public bool IsValid { get; }

        /// <summary>
        /// The new array is stored as passed in. Its entries are not checked here beyond the
        /// Arg.IsValid call on the array.
        /// </summary>
        public AppRemotePack1UnpackInfo ModifyFilesInfo(ImmutableArray<AppRemotePack1FileUnpackInfo> newFilesInfo)
        {
            return new AppRemotePack1UnpackInfo(newFilesInfo, Encryption, CompressionMethod, Password);
        }

        public AppRemotePack1UnpackInfo ModifyEncryption(AppRemotePack1Encryption newEncryption)
        {
            return new AppRemotePack1UnpackInfo(FilesInfo, newEncryption, CompressionMethod, Password);
        }

        public AppRemotePack1UnpackInfo ModifyCompressionMethod(AppRemotePack1CompressionMethod newCompressionMethod)
        {
            return new AppRemotePack1UnpackInfo(FilesInfo, Encryption, newCompressionMethod, Password);
        }

        public AppRemotePack1UnpackInfo ModifyPassword(AppRemotePack1UnpackPassword newPassword)
        {
            return new AppRemotePack1UnpackInfo(FilesInfo, Encryption, CompressionMethod, newPassword);
        }

        public override string ToString()
        {
            // Nested values use their own ToString. Encryption prints as {"Aes" = {...}}, and
            // Password prints its raw string value.
            return "{" + $"\"{nameof(FilesInfo)}\" = {FilesInfo}, \"{nameof(Encryption)}\" = {Encryption}, \"{nameof(CompressionMethod)}\" = {CompressionMethod}, \"{nameof(Password)}\" = {Password}" + "}";
        }
    }
}
