/*
 * Describes one action condition as a record of seven optional parts: nested And and Or groups, a
 * file-absence check, and four registry key value checks. Each part is a nullable struct, so any
 * mix of parts may be set, including none. Validate receives all seven together, so any rule
 * spanning parts belongs there. Instances are immutable, and each Modify method rebuilds the value
 * through the constructor, so the same checks run on every change.
 */
using JetBrains.Annotations;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionConditionInfo : IValidatedStruct
    {
        /// <summary>
        /// Takes every part at once so that rules covering several parts, such as how many may be
        /// set, sit in one place. The constructor treats a non-null return as the error message for
        /// ValidationFailed.
        /// </summary>
        [CanBeNull]
        public static string Validate([CanBeNull] AppRemoteActionAndConditionInfo? and, [CanBeNull] AppRemoteActionOrConditionInfo? or, [CanBeNull] AppRemoteActionFileDoesNotExistConditionInfo? fileDoesNotExist, [CanBeNull] AppRemoteActionRegistryKeyValueExistsConditionInfo? registryKeyValueExists, [CanBeNull] AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo? registryKeyValueDoesNotExist, [CanBeNull] AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo? registryKeyValueDataIsGreaterThan, [CanBeNull] AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo? registryKeyValueDataIsLessThan)
        {
            return null;
        }

		/// <summary>
		/// A struct cannot contain itself directly. Recursion therefore runs through this part:
		/// AppRemoteActionAndConditionInfo holds a List of this type, and a List is a reference
		/// type.
		/// </summary>
		[CanBeNull]
        public AppRemoteActionAndConditionInfo? And { get; }

        [CanBeNull]
        public AppRemoteActionOrConditionInfo? Or { get; }

        [CanBeNull]
        public AppRemoteActionFileDoesNotExistConditionInfo? FileDoesNotExist { get; }

        [CanBeNull]
        public AppRemoteActionRegistryKeyValueExistsConditionInfo? RegistryKeyValueExists { get; }

        [CanBeNull]
        public AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo? RegistryKeyValueDoesNotExist { get; }

        [CanBeNull]
        public AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo? RegistryKeyValueDataIsGreaterThan { get; }

        [CanBeNull]
        public AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo? RegistryKeyValueDataIsLessThan { get; }

        /// <summary>
        /// Becomes true only after all seven parts are assigned. A
        /// default(AppRemoteActionConditionInfo) has it false, with every part null.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// Every parameter defaults to null, so new AppRemoteActionConditionInfo(fileDoesNotExist:
		/// x) builds a condition with a single part. Calling new AppRemoteActionConditionInfo()
		/// with no arguments does not run this constructor: for a struct it yields the default
		/// value, whose IsValid is false. Each part is handed to Arg.IsValid, and then the whole
		/// set goes to Validate. Properties are assigned only after those calls return and Validate
		/// yields null.
		/// </summary>
		public AppRemoteActionConditionInfo([CanBeNull] AppRemoteActionAndConditionInfo? and = null, [CanBeNull] AppRemoteActionOrConditionInfo? or = null, [CanBeNull] AppRemoteActionFileDoesNotExistConditionInfo? fileDoesNotExist = null, [CanBeNull] AppRemoteActionRegistryKeyValueExistsConditionInfo? registryKeyValueExists = null, [CanBeNull] AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo? registryKeyValueDoesNotExist = null, [CanBeNull] AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo? registryKeyValueDataIsGreaterThan = null, [CanBeNull] AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo? registryKeyValueDataIsLessThan = null)
        {
            Arg.IsValid(and, nameof(and));
            Arg.IsValid(or, nameof(or));
            Arg.IsValid(fileDoesNotExist, nameof(fileDoesNotExist));
            Arg.IsValid(registryKeyValueExists, nameof(registryKeyValueExists));
            Arg.IsValid(registryKeyValueDoesNotExist, nameof(registryKeyValueDoesNotExist));
            Arg.IsValid(registryKeyValueDataIsGreaterThan, nameof(registryKeyValueDataIsGreaterThan));
            Arg.IsValid(registryKeyValueDataIsLessThan, nameof(registryKeyValueDataIsLessThan));

            string validationError = Validate(and, or, fileDoesNotExist, registryKeyValueExists, registryKeyValueDoesNotExist, registryKeyValueDataIsGreaterThan, registryKeyValueDataIsLessThan);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

			And = and;
            Or = or;
            FileDoesNotExist = fileDoesNotExist;
            RegistryKeyValueExists = registryKeyValueExists;
            RegistryKeyValueDoesNotExist = registryKeyValueDoesNotExist;
            RegistryKeyValueDataIsGreaterThan = registryKeyValueDataIsGreaterThan;
            RegistryKeyValueDataIsLessThan = registryKeyValueDataIsLessThan;
            IsValid = true;
        }

        /// <summary>
        /// Copies the other six parts into a new instance, and passing null clears the And part.
        /// The receiver is left unchanged because every property is get-only.
        /// </summary>
        [NotNull]
        public AppRemoteActionConditionInfo ModifyAnd([CanBeNull] AppRemoteActionAndConditionInfo? newAnd)
        {
            return new AppRemoteActionConditionInfo(newAnd, Or, FileDoesNotExist, RegistryKeyValueExists, RegistryKeyValueDoesNotExist, RegistryKeyValueDataIsGreaterThan, RegistryKeyValueDataIsLessThan);
        }

        /// <summary>
        /// Each part has its own distinct type. A constructor argument placed in the wrong position
        /// here therefore fails to compile instead of silently moving a value into another part.
        /// </summary>
        [NotNull]
        public AppRemoteActionConditionInfo ModifyOr([CanBeNull] AppRemoteActionOrConditionInfo? newOr)
        {
            return new AppRemoteActionConditionInfo(And, newOr, FileDoesNotExist, RegistryKeyValueExists, RegistryKeyValueDoesNotExist, RegistryKeyValueDataIsGreaterThan, RegistryKeyValueDataIsLessThan);
        }

        [NotNull]
        public AppRemoteActionConditionInfo ModifyFileDoesNotExist([CanBeNull] AppRemoteActionFileDoesNotExistConditionInfo? newFileDoesNotExist)
        {
            return new AppRemoteActionConditionInfo(And, Or, newFileDoesNotExist, RegistryKeyValueExists, RegistryKeyValueDoesNotExist, RegistryKeyValueDataIsGreaterThan, RegistryKeyValueDataIsLessThan);
        }

        [NotNull]
        public AppRemoteActionConditionInfo ModifyRegistryKeyValueExists([CanBeNull] AppRemoteActionRegistryKeyValueExistsConditionInfo? newRegistryKeyValueExists)
        {
            return new AppRemoteActionConditionInfo(And, Or, FileDoesNotExist, newRegistryKeyValueExists, RegistryKeyValueDoesNotExist, RegistryKeyValueDataIsGreaterThan, RegistryKeyValueDataIsLessThan);
        }

        /// <summary>
        /// Replaces one part and reruns the full constructor. A Modify call can throw
        /// ValidationFailed just as direct construction can.
        /// </summary>
        [NotNull]
        public AppRemoteActionConditionInfo ModifyRegistryKeyValueDoesNotExist([CanBeNull] AppRemoteActionRegistryKeyValueDoesNotExistConditionInfo? newRegistryKeyValueDoesNotExist)
        {
            return new AppRemoteActionConditionInfo(And, Or, FileDoesNotExist, RegistryKeyValueExists, newRegistryKeyValueDoesNotExist, RegistryKeyValueDataIsGreaterThan, RegistryKeyValueDataIsLessThan);
        }

        [NotNull]
        public AppRemoteActionConditionInfo ModifyRegistryKeyValueDataIsGreaterThan([CanBeNull] AppRemoteActionRegistryKeyValueDataIsGreaterThanConditionInfo? newRegistryKeyValueDataIsGreaterThan)
        {
            return new AppRemoteActionConditionInfo(And, Or, FileDoesNotExist, RegistryKeyValueExists, RegistryKeyValueDoesNotExist, newRegistryKeyValueDataIsGreaterThan, RegistryKeyValueDataIsLessThan);
        }

        [NotNull]
        public AppRemoteActionConditionInfo ModifyRegistryKeyValueDataIsLessThan([CanBeNull] AppRemoteActionRegistryKeyValueDataIsLessThanConditionInfo? newRegistryKeyValueDataIsLessThan)
        {
            return new AppRemoteActionConditionInfo(And, Or, FileDoesNotExist, RegistryKeyValueExists, RegistryKeyValueDoesNotExist, RegistryKeyValueDataIsGreaterThan, newRegistryKeyValueDataIsLessThan);
        }

        /// <summary>
        /// A part that is null interpolates as empty text. An unset part therefore prints its name
        /// followed by "=" and nothing after it.
        /// </summary>
        public override string ToString()
        {
            return "{" +
                $"\"And\" = {And}, \"Or\" = {Or}, \"FileDoesNotExist\" = {FileDoesNotExist}, \"RegistryKeyValueExists\" = {RegistryKeyValueExists}, \"RegistryKeyValueDoesNotExist\" = {RegistryKeyValueDoesNotExist}, \"RegistryKeyValueDataIsGreaterThan\" = {RegistryKeyValueDataIsGreaterThan}, \"RegistryKeyValueDataIsLessThan\" = {RegistryKeyValueDataIsLessThan}" +
                "}";
        }
    }
}
