using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Represents a progress of app files operations task.
    /// Use this structure to prevent bugs caused by passing data in a wrong order.
    /// </summary>
    public struct AppFilesOperationTaskProgress : IValidatedStruct
    {
        /// <summary>
        /// Validates the data stored in the structure.
        /// </summary>
        public static string Validate(BytesCount packagesProcessedBytesCount, BytesCount packagesTotalBytesCount, BytesCount packagesProcessedBytesCountPerSecond, BytesCount filesProcessedBytesCount, BytesCount filesTotalBytesCount, BytesCount filesProcessedBytesCountPerSecond)
        {
            return null;
        }

        /// <summary>
        /// Gets the processed bytes of packages.
        /// </summary>
        public BytesCount PackagesProcessedBytesCount { get; }

        /// <summary>
        /// Gets the supplied packages bytes.
        /// </summary>
        public BytesCount PackagesTotalBytesCount { get; }

        /// <summary>
        /// Gets the processed bytes of packages per second.
        /// </summary>
        public BytesCount PackagesProcessedBytesCountPerSecond { get; }

        /// <summary>
        /// Gets the processed bytes of files.
        /// </summary>
        public BytesCount FilesProcessedBytesCount { get; }

        /// <summary>
        /// Gets the total files bytes.
        /// </summary>
        public BytesCount FilesTotalBytesCount { get; }

        /// <summary>
        /// Gets the processed bytes of files per second.
        /// </summary>
        public BytesCount FilesProcessedBytesCountPerSecond { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Creates a new instance of an AppFilesOperationTaskProgress structure.
        /// </summary>
        public AppFilesOperationTaskProgress(BytesCount packagesProcessedBytesCount, BytesCount packagesTotalBytesCount, BytesCount packagesProcessedBytesCountPerSecond, BytesCount filesProcessedBytesCount, BytesCount filesTotalBytesCount, BytesCount filesProcessedBytesCountPerSecond)
        {
            // Resetting this first means every auto-property is assigned before the constructor
            // returns, as struct rules require.
            this = new AppFilesOperationTaskProgress();

            // Every byte count must be valid on its own before the struct-level validation runs;
            // the processed and total counts are not compared with each other here.
            Arg.IsValid(packagesProcessedBytesCount, nameof(packagesProcessedBytesCount));
            Arg.IsValid(packagesTotalBytesCount, nameof(packagesTotalBytesCount));
            Arg.IsValid(packagesProcessedBytesCountPerSecond, nameof(packagesProcessedBytesCountPerSecond));
            Arg.IsValid(filesProcessedBytesCount, nameof(filesProcessedBytesCount));
            Arg.IsValid(filesTotalBytesCount, nameof(filesTotalBytesCount));
            Arg.IsValid(filesProcessedBytesCountPerSecond, nameof(filesProcessedBytesCountPerSecond));

            var validationError = AppFilesOperationTaskProgress.Validate(packagesProcessedBytesCount, packagesTotalBytesCount, packagesProcessedBytesCountPerSecond, filesProcessedBytesCount, filesTotalBytesCount, filesProcessedBytesCountPerSecond);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            PackagesProcessedBytesCount = packagesProcessedBytesCount;
            PackagesTotalBytesCount = packagesTotalBytesCount;
            PackagesProcessedBytesCountPerSecond = packagesProcessedBytesCountPerSecond;
            FilesProcessedBytesCount = filesProcessedBytesCount;
            FilesTotalBytesCount = filesTotalBytesCount;
            FilesProcessedBytesCountPerSecond = filesProcessedBytesCountPerSecond;

            // IsValid is set last, so it is true only when all six counts have passed the checks.
            IsValid = true;
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppFilesOperationTaskProgress ModifyPackagesProcessedBytesCount(BytesCount newPackagesProcessedBytesCount)
        {
            // Each Modify method changes one count and passes the other five on in constructor
            // order; keeping that order is the point of this type, since all six parameters have
            // the same type.
            return new AppFilesOperationTaskProgress(newPackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppFilesOperationTaskProgress ModifyPackagesTotalBytesCount(BytesCount newPackagesTotalBytesCount)
        {
            return new AppFilesOperationTaskProgress(PackagesProcessedBytesCount, newPackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppFilesOperationTaskProgress ModifyPackagesProcessedBytesCountPerSecond(BytesCount newPackagesProcessedBytesCountPerSecond)
        {
            return new AppFilesOperationTaskProgress(PackagesProcessedBytesCount, PackagesTotalBytesCount, newPackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppFilesOperationTaskProgress ModifyFilesProcessedBytesCount(BytesCount newFilesProcessedBytesCount)
        {
            return new AppFilesOperationTaskProgress(PackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, newFilesProcessedBytesCount, FilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppFilesOperationTaskProgress ModifyFilesTotalBytesCount(BytesCount newFilesTotalBytesCount)
        {
            return new AppFilesOperationTaskProgress(PackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, newFilesTotalBytesCount, FilesProcessedBytesCountPerSecond);
        }

        /// <summary>
        /// Creates a new instance with updated value.
        /// </summary>
        public AppFilesOperationTaskProgress ModifyFilesProcessedBytesCountPerSecond(BytesCount newFilesProcessedBytesCountPerSecond)
        {
            return new AppFilesOperationTaskProgress(PackagesProcessedBytesCount, PackagesTotalBytesCount, PackagesProcessedBytesCountPerSecond, FilesProcessedBytesCount, FilesTotalBytesCount, newFilesProcessedBytesCountPerSecond);
        }


        /// <summary>
        /// Gets the string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            // Each field is printed by name, so six values of the same type cannot be mixed up in
            // the log output.
            return "{" + $"\"PackagesProcessedBytesCount\" = {PackagesProcessedBytesCount}, \"PackagesTotalBytesCount\" = {PackagesTotalBytesCount}, \"PackagesProcessedBytesCountPerSecond\" = {PackagesProcessedBytesCountPerSecond}, \"FilesProcessedBytesCount\" = {FilesProcessedBytesCount}, \"FilesTotalBytesCount\" = {FilesTotalBytesCount}, \"FilesProcessedBytesCountPerSecond\" = {FilesProcessedBytesCountPerSecond}" + "}";
        }

    }
}
