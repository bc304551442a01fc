/*
 * Groups one action step from up to three optional parts: a file download, a file execution and a
 * registry key removal. Each part is a nullable struct. The constructor checks each part with
 * Arg.IsValid and then calls Validate. Because Validate accepts every combination, an instance may
 * hold none, one, two or all three parts. Modify methods swap one part and keep the other two,
 * re-running the constructor checks.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core.CSharp;
    using TalteNo.Core;

    public struct AppRemoteActionStepInfo : IValidatedStruct
    {
        /// <summary>
        /// Returns null for every input, so no part is required and no combination of parts is
        /// rejected.
        /// </summary>
        public static string Validate(AppRemoteActionDownloadFileStepInfo? downloadFile, AppRemoteActionExecuteFileStepInfo? executeFile, AppRemoteActionRemoveRegistryKeyStepInfo? removeRegistryKey)
        {
            return null;
        }

        /// <summary>
        /// Every part defaults to null. For example, new AppRemoteActionStepInfo(executeFile: x)
        /// yields a step whose ExecuteFile is x and whose other two parts are null.
        /// </summary>
        public AppRemoteActionStepInfo(AppRemoteActionDownloadFileStepInfo? downloadFile = null, AppRemoteActionExecuteFileStepInfo? executeFile = null, AppRemoteActionRemoveRegistryKeyStepInfo? removeRegistryKey = null)
            : this()
        {
            Arg.IsValid(downloadFile, nameof(downloadFile));
            Arg.IsValid(executeFile, nameof(executeFile));
            Arg.IsValid(removeRegistryKey, nameof(removeRegistryKey));

            string errorMessage = Validate(downloadFile, executeFile, removeRegistryKey);

            if (errorMessage != null)
            {
                throw new ValidationFailed(errorMessage);
            }

            DownloadFile = downloadFile;
            ExecuteFile = executeFile;
            RemoveRegistryKey = removeRegistryKey;

            IsValid = true;
        }

        public AppRemoteActionDownloadFileStepInfo? DownloadFile { get; }
        public AppRemoteActionExecuteFileStepInfo? ExecuteFile { get; }
        public AppRemoteActionRemoveRegistryKeyStepInfo? RemoveRegistryKey { get; }

        public bool IsValid { get; }

        public AppRemoteActionStepInfo ModifyDownloadFile(AppRemoteActionDownloadFileStepInfo? newDownloadFile)
        {
            return new AppRemoteActionStepInfo(newDownloadFile, ExecuteFile, RemoveRegistryKey);
        }

        public AppRemoteActionStepInfo ModifyExecuteFile(AppRemoteActionExecuteFileStepInfo? newExecuteFile)
        {
            return new AppRemoteActionStepInfo(DownloadFile, newExecuteFile, RemoveRegistryKey);
        }

        public AppRemoteActionStepInfo ModifyRemoveRegistryKey(AppRemoteActionRemoveRegistryKeyStepInfo? newRemoveRegistryKey)
        {
            // Passing null clears that part. Because Validate never rejects an empty step,
            // clearing every part still succeeds.
            return new AppRemoteActionStepInfo(DownloadFile, ExecuteFile, newRemoveRegistryKey);
        }

        public override string ToString()
        {
            // A null part is written as an empty value, so a step with only a download reads
            // {"DownloadFile" = ..., "ExecuteFile" = , "RemoveRegistryKey" = }.
            return "{" + $"\"{nameof(DownloadFile)}\" = {DownloadFile}, \"{nameof(ExecuteFile)}\" = {ExecuteFile}, \"{nameof(RemoveRegistryKey)}\" = {RemoveRegistryKey}" + "}";
        }
    }
}
