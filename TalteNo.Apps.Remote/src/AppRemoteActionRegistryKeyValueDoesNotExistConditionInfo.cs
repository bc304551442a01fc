/*
 * Holds a registry key path and a value name as one immutable validated struct. The constructor
 * checks both arguments with Arg.IsValid, then calls Validate, and only after that stores the
 * values and sets IsValid. Each Modify method builds a new instance through the same constructor,
 * so every change is checked again and the original instance stays unchanged.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so the only checks the constructor makes are its
        /// Arg.IsValid calls. A non-null result would become the message of the ValidationFailed it
        /// throws.
        /// </summary>
        public static string Validate(Text registryKeyPath, Text registryKeyValueName)
        {
            return null;
        }

        public AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo(Text registryKeyPath, Text registryKeyValueName)
            : this()
        {
            Arg.IsValid(registryKeyPath, nameof(registryKeyPath));
            Arg.IsValid(registryKeyValueName, nameof(registryKeyValueName));

            string errorMessage = Validate(registryKeyPath, registryKeyValueName);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            RegistryKeyPath = registryKeyPath;
            RegistryKeyValueName = registryKeyValueName;

            // Set last, so only a fully checked instance reports true. A
            // default(AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo), which never runs
            // this constructor, keeps IsValid false and both Text properties at their defaults.
            IsValid = true;
        }

        public Text RegistryKeyPath { get; }
        public Text RegistryKeyValueName { get; }

        public bool IsValid { get; }

        public AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo ModifyRegistryKeyPath(Text newRegistryKeyPath)
        {
            return new AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo(newRegistryKeyPath, RegistryKeyValueName);
        }

        public AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo ModifyRegistryKeyValueName(Text newRegistryKeyValueName)
        {
            return new AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo(RegistryKeyPath, newRegistryKeyValueName);
        }

        public override string ToString()
        {
            return "{" + $"\"{nameof(RegistryKeyPath)}\" = {RegistryKeyPath}, \"{nameof(RegistryKeyValueName)}\" = {RegistryKeyValueName}" + "}";
        }
    }
}
