/*
 * Wraps the Pack1 encryption choice as a validated struct whose single AES setting must be
 * present. The constructor runs Arg.IsValid on it, then Validate, which rejects a missing value,
 * and only then stores it and sets IsValid.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemotePack1Encryption : IValidatedStruct
    {
        public static string Validate(AppRemotePack1AesEncryption? aes)
        {
            // For example, new AppRemotePack1Encryption(null) and ModifyAes(null) both throw
            // ValidationFailed with the message "Value must be provided.".
            if (!aes.HasValue)
            {
                return "Value must be provided.";
            }

            return null;
        }

        public AppRemotePack1Encryption(AppRemotePack1AesEncryption? aes)
            : this()
        {
            Arg.IsValid(aes, nameof(aes));

            string errorMessage = Validate(aes);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            Aes = aes;

            IsValid = true;
        }

        /// <summary>
        /// Typed as nullable, but it holds a value in every instance built by the constructor. It
        /// is null only in a default instance.
        /// </summary>
        public AppRemotePack1AesEncryption? Aes { get; }

        public bool IsValid { get; }

        public AppRemotePack1Encryption ModifyAes(AppRemotePack1AesEncryption? newAes)
        {
            return new AppRemotePack1Encryption(newAes);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Aes)}\" = {Aes}" + "}";
        }
    }
}
