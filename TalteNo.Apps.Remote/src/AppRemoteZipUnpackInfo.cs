using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    /// <summary>
    /// App remote zip package unpack info.
    /// </summary>
    public struct AppRemoteZipUnpackInfo : IValidatedStruct
    {
        /// <summary>
        /// No rule applies beyond the password's own validity, which already rejects an empty
        /// value.
        /// </summary>
        public static string Validate(AppRemoteZipUnpackPassword password)
        {
            return null;
        }


        public AppRemoteZipUnpackPassword Password { get; }

        /// <summary>
        /// The password struct must be valid, so a default password with a null Value is rejected
        /// here.
        /// </summary>
        public AppRemoteZipUnpackInfo(AppRemoteZipUnpackPassword password)
        {
            Arg.IsValid(password, nameof(password));

            string validationResult = Validate(password);

            if (validationResult != null)
            {
                throw new ValidationFailed(validationResult);
            }

            Password = password;
            IsValid = true;
        }

        /// <summary>
        /// Returns a new instance of this type with specified new value for the field Password.
        /// </summary>
        public AppRemoteZipUnpackInfo ModifyPassword(AppRemoteZipUnpackPassword newPassword)
        {
            // The new password is checked again by the constructor.
            return new AppRemoteZipUnpackInfo(
                password: newPassword
            );
        }


        public bool IsValid { get; }

        public override string ToString()
        {
            return "{" + $"\"{nameof(Password)}\" = {Password}" + "}";
        }
    }
}
