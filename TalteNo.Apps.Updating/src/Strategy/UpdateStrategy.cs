using System.Linq;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating.Strategy
{
    /// <summary>
    /// Represents a strategy of updating an application from one version to a new one basing
    /// on source and target <see cref="AppFilesState"/>s.
    /// </summary>
    public struct UpdateStrategy : IValidatedStruct
    {
        /// <summary>
        /// Validates the update strategy.
        /// </summary>
        /// <returns><c>null</c> if the update strategy is valid; otherwise the error message.</returns>
        public static string Validate(
            ImmutableArray<AppPath> dirsToCreate,
            ImmutableArray<FileUpdateStrategy> fileStrategies,
            ImmutableArray<AppPath> entriesToDelete)
        {
            // No cross-list rule is checked here, so overlapping or duplicate paths across the
            // three lists are not rejected.
            return null;
        }

        /// <summary>
        /// Gets directories to create.
        /// </summary>
        public ImmutableArray<AppPath> DirsToCreate { get; }

        /// <summary>
        /// Gets update files strategies.
        /// </summary>
        public ImmutableArray<FileUpdateStrategy> FileStrategies { get; }

        /// <summary>
        /// Gets entries to delete.
        /// </summary>
        public ImmutableArray<AppPath> EntriesToDelete { get; }

        /// <summary>
        /// Gets a flag determining whether the <see cref="UpdateStrategy"/> struct is valid.
        /// </summary>
        /// <remarks>
        /// The <see cref="UpdateStrategy"/> struct is valid when it was constructed with its constructor, which checks it with the <see cref="Validate"/> method.
        /// </remarks>
        public bool IsValid { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateStrategy"/> struct.
        /// </summary>
        /// <exception cref="ValidationFailed">Thrown when validation failed.</exception>
        public UpdateStrategy(ImmutableArray<AppPath> dirsToCreate,
            ImmutableArray<FileUpdateStrategy> fileStrategies, ImmutableArray<AppPath> entriesToDelete) : this()
        {
            // Each array is checked on its own before Validate runs, so Validate can assume all
            // three are valid arrays.
            Arg.IsValid(dirsToCreate, nameof(dirsToCreate));
            Arg.IsValid(fileStrategies, nameof(fileStrategies));
            Arg.IsValid(entriesToDelete, nameof(entriesToDelete));

            // Validate runs before any property is set, so a failed check leaves nothing
            // half-assigned.
            string validationError = Validate(dirsToCreate, fileStrategies, entriesToDelete);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            DirsToCreate = dirsToCreate;
            FileStrategies = fileStrategies;
            EntriesToDelete = entriesToDelete;

            // Set last, so IsValid is true only after every check passed; a
            // default(UpdateStrategy) keeps it false.
            IsValid = true;
        }

        /// <summary>
        /// Returns a new <see cref="UpdateStrategy"/> with the <see cref="DirsToCreate"/> property changed to the specified value.
        /// </summary>
        public UpdateStrategy ModifyDirsToCreate(ImmutableArray<AppPath> newDirsToCreate)
        {
            // Every Modify method goes through the constructor, so the whole strategy is checked
            // again and ValidationFailed can be thrown here too.
            return new UpdateStrategy(newDirsToCreate, FileStrategies, EntriesToDelete);
        }

        /// <summary>
        /// Returns a new <see cref="UpdateStrategy"/> with the <see cref="FileStrategies"/> property changed to the specified value.
        /// </summary>
        public UpdateStrategy ModifyFileStrategies(ImmutableArray<FileUpdateStrategy> newFileStrategies)
        {
            return new UpdateStrategy(DirsToCreate, newFileStrategies, EntriesToDelete);
        }

        /// <summary>
        /// Returns a new <see cref="UpdateStrategy"/> with the <see cref="EntriesToDelete"/> property changed to the specified value.
        /// </summary>
        public UpdateStrategy ModifyEntriesToDelete(ImmutableArray<AppPath> newEntriesToDelete)
        {
            return new UpdateStrategy(DirsToCreate, FileStrategies, newEntriesToDelete);
        }

        public override string ToString()
        {
            // The arrays are formatted with their own ToString, so their items may not appear in
            // the text.
            return "{" + $"\"DirsToCreate\" = {DirsToCreate}, \"FileStrategies\" = {FileStrategies}, \"EntriesToDelete\" = {EntriesToDelete}" + "}";
        }
    }
}
