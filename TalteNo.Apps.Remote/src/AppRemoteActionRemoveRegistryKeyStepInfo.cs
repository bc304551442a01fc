/*
 * Describes a remove-registry-key step as a base name plus an ordered array of path elements,
 * stored as an immutable validated struct. The constructor checks both arguments with Arg.IsValid,
 * then calls Validate, and only then stores them and sets IsValid. Modify methods rebuild the
 * struct through that constructor, so a replaced base name or element array is checked again.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemoteActionRemoveRegistryKeyStepInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so this type sets no rule on, for example, the number of
        /// path elements.
        /// </summary>
        public static string Validate(Text registryKeyBaseName, ImmutableArray<Text> registryKeyPathElements)
        {
            return null;
        }

        public AppRemoteActionRemoveRegistryKeyStepInfo(Text registryKeyBaseName, ImmutableArray<Text> registryKeyPathElements)
            : this()
        {
            Arg.IsValid(registryKeyBaseName, nameof(registryKeyBaseName));
            Arg.IsValid(registryKeyPathElements, nameof(registryKeyPathElements));

            string errorMessage = Validate(registryKeyBaseName, registryKeyPathElements);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            RegistryKeyBaseName = registryKeyBaseName;
            RegistryKeyPathElements = registryKeyPathElements;

            // Reached only when all checks pass, so a default instance reports false.
            IsValid = true;
        }

        public Text RegistryKeyBaseName { get; }
        public ImmutableArray<Text> RegistryKeyPathElements { get; }

        public bool IsValid { get; }

        public AppRemoteActionRemoveRegistryKeyStepInfo ModifyRegistryKeyBaseName(Text newRegistryKeyBaseName)
        {
            return new AppRemoteActionRemoveRegistryKeyStepInfo(newRegistryKeyBaseName, RegistryKeyPathElements);
        }

        /// <summary>
        /// The new array is stored as given. The struct keeps whatever array instance the caller
        /// passes in.
        /// </summary>
        public AppRemoteActionRemoveRegistryKeyStepInfo ModifyRegistryKeyPathElements(ImmutableArray<Text> newRegistryKeyPathElements)
        {
            return new AppRemoteActionRemoveRegistryKeyStepInfo(RegistryKeyBaseName, newRegistryKeyPathElements);
        }

        public override string ToString()
        {
            // The array is written with whatever its own ToString produces, not element by
            // element.
            return "{" + $"\"{nameof(RegistryKeyBaseName)}\" = {RegistryKeyBaseName}, \"{nameof(RegistryKeyPathElements)}\" = {RegistryKeyPathElements}" + "}";
        }
    }
}
