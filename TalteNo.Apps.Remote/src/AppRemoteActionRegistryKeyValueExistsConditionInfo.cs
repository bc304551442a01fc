/*
 * Holds a registry key path and a value name as one immutable validated struct. Construction runs
 * Arg.IsValid on each argument, then Validate, before it stores the values and marks the instance
 * valid. Modify methods return new instances built by the same constructor and leave the receiver
 * as it was.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemoteActionRegistryKeyValueExistsConditionInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so Validate adds no rule beyond the Arg.IsValid checks.
        /// </summary>
        public static string Validate(Text registryKeyPath, Text registryKeyValueName)
        {
            return null;
        }

        public AppRemoteActionRegistryKeyValueExistsConditionInfo(Text registryKeyPath, Text registryKeyValueName)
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

            // Assigned only after every check has passed, so a default instance reports false.
            IsValid = true;
        }

        public Text RegistryKeyPath { get; }
        public Text RegistryKeyValueName { get; }

        public bool IsValid { get; }

        public AppRemoteActionRegistryKeyValueExistsConditionInfo ModifyRegistryKeyPath(Text newRegistryKeyPath)
        {
            return new AppRemoteActionRegistryKeyValueExistsConditionInfo(newRegistryKeyPath, RegistryKeyValueName);
        }

        public AppRemoteActionRegistryKeyValueExistsConditionInfo ModifyRegistryKeyValueName(Text newRegistryKeyValueName)
        {
            return new AppRemoteActionRegistryKeyValueExistsConditionInfo(RegistryKeyPath, newRegistryKeyValueName);
        }

        /// <summary>
        /// For a path A and a name B this yields {"RegistryKeyPath" = A, "RegistryKeyValueName" =
        /// B}. Values are written through their own ToString and are not quoted.
        /// </summary>
        public override string ToString()
        {
            return "{" + $"\"{nameof(RegistryKeyPath)}\" = {RegistryKeyPath}, \"{nameof(RegistryKeyValueName)}\" = {RegistryKeyValueName}" + "}";
        }
    }
}
