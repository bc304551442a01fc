/*
 * Holds a registry key path, a value name and an int, and serves as one condition part of
 * AppRemoteActionConditionInfo. The two Text values go through Arg.IsValid. The int goes only to
 * Validate, so any int, including zero and negative values, reaches Validate unfiltered. All three
 * values are fixed once built, and Modify methods return rebuilt copies.
 */
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo : IValidatedStruct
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
        /// Stored exactly as passed. No range is enforced by this struct itself.
        /// </summary>
        public int RegistryKeyValueDataAsNumber { get; }

        /// <summary>
        /// True only for an instance built by the constructor. A default one has it false, null
        /// texts and a number of zero.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// Both texts are checked one at a time, and then all three values go to Validate. A
		/// non-null message aborts with ValidationFailed before any assignment.
		/// </summary>
		public AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo([NotNull] Text registryKeyPath, [NotNull] Text registryKeyValueName, int registryKeyValueDataAsNumber)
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
        public AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo ModifyRegistryKeyPath([NotNull] Text newRegistryKeyPath)
        {
            return new AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo(newRegistryKeyPath, RegistryKeyValueName, RegistryKeyValueDataAsNumber);
        }

        [NotNull]
        public AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo ModifyRegistryKeyValueName([NotNull] Text newRegistryKeyValueName)
        {
            return new AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo(RegistryKeyPath, newRegistryKeyValueName, RegistryKeyValueDataAsNumber);
        }

        /// <summary>
        /// Keeps the path and the value name. The rebuilt copy passes the constructor checks again,
        /// so this call can throw.
        /// </summary>
        [NotNull]
        public AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo ModifyRegistryKeyValueDataAsNumber(int newRegistryKeyValueDataAsNumber)
        {
            return new AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo(RegistryKeyPath, RegistryKeyValueName, newRegistryKeyValueDataAsNumber);
        }

        public override string ToString()
        {
            return "{" +
                $"\"RegistryKeyPath\" = {RegistryKeyPath}, \"RegistryKeyValueName\" = {RegistryKeyValueName}, \"RegistryKeyValueDataAsNumber\" = {RegistryKeyValueDataAsNumber}" +
                "}";
        }
    }
}
