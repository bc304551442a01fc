/*
 * Holds a registry key path, a value name and an int, forming one condition part of
 * AppRemoteActionConditionInfo. Its shape matches the greater-than part, but it is a separate
 * type, so the two cannot be passed in each other's constructor position. The texts are checked by
 * Arg.IsValid, while the int is checked only by Validate. Every change goes through a Modify
 * method that rebuilds the value.
 */
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo : IValidatedStruct
    {
        [CanBeNull]
        public static string Validate([NotNull] Text registryKeyPath, [NotNull] Text registryKeyValueName, int registryKeyValueDataAsNumber)
        {
            return null;
        }

        [NotNull]
        public Text RegistryKeyPath { get; }

        [NotNull]
        public Text RegistryKeyValueName { get; }

        /// <summary>
        /// Kept as passed, with no range check here. Zero, negative values and int.MaxValue are all
        /// stored unchanged if Validate allows them.
        /// </summary>
        public int RegistryKeyValueDataAsNumber { get; }

        /// <summary>
        /// Set as the constructor's last step. A default instance reports false, with null texts
        /// and a number of zero.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// Runs Arg.IsValid on the two texts, then Validate on all three values. Properties are
		/// assigned only when Validate returns null.
		/// </summary>
		public AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo([NotNull] Text registryKeyPath, [NotNull] Text registryKeyValueName, int registryKeyValueDataAsNumber)
        {
            Arg.IsValid(registryKeyPath, nameof(registryKeyPath));
            Arg.IsValid(registryKeyValueName, nameof(registryKeyValueName));

            string validationError = Validate(registryKeyPath, registryKeyValueName, registryKeyValueDataAsNumber);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

			RegistryKeyPath = registryKeyPath;
            RegistryKeyValueName = registryKeyValueName;
            RegistryKeyValueDataAsNumber = registryKeyValueDataAsNumber;
            IsValid = true;
        }

        [NotNull]
        public AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo ModifyRegistryKeyPath([NotNull] Text newRegistryKeyPath)
        {
            return new AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo(newRegistryKeyPath, RegistryKeyValueName, RegistryKeyValueDataAsNumber);
        }

        [NotNull]
        public AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo ModifyRegistryKeyValueName([NotNull] Text newRegistryKeyValueName)
        {
            return new AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo(RegistryKeyPath, newRegistryKeyValueName, RegistryKeyValueDataAsNumber);
        }

        /// <summary>
        /// Replaces only the number and reruns the constructor. The texts are therefore checked
        /// again and the call can throw ValidationFailed.
        /// </summary>
        [NotNull]
        public AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo ModifyRegistryKeyValueDataAsNumber(int newRegistryKeyValueDataAsNumber)
        {
            return new AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo(RegistryKeyPath, RegistryKeyValueName, newRegistryKeyValueDataAsNumber);
        }

        public override string ToString()
        {
            return "{" +
                $"\"RegistryKeyPath\" = {RegistryKeyPath}, \"RegistryKeyValueName\" = {RegistryKeyValueName}, \"RegistryKeyValueDataAsNumber\" = {RegistryKeyValueDataAsNumber}" +
                "}";
        }
    }
}
