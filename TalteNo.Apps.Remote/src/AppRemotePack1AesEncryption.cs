/*
 * Stores the initialization vector of a Pack1 AES setting as Text inside an immutable validated
 * struct. The constructor checks the vector with Arg.IsValid, calls Validate, then stores the
 * vector and sets IsValid.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemotePack1AesEncryption : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so the vector gets no length or format check here.
        /// </summary>
        public static string Validate(Text initializationVector)
        {
            return null;
        }

        public AppRemotePack1AesEncryption(Text initializationVector)
            : this()
        {
            Arg.IsValid(initializationVector, nameof(initializationVector));

            string errorMessage = Validate(initializationVector);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            InitializationVector = initializationVector;

            IsValid = true;
        }

        public Text InitializationVector { get; }

        public bool IsValid { get; }

        public AppRemotePack1AesEncryption ModifyInitializationVector(Text newInitializationVector)
        {
            // The vector is the only field, so the replacement is built from the new value alone
            // and runs the constructor checks again.
            return new AppRemotePack1AesEncryption(newInitializationVector);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(InitializationVector)}\" = {InitializationVector}" + "}";
        }
    }
}
