/*
 * Mutable state shared across one installation. InstallPackageDataFile sets and clears the current
 * data-file task and adds each finished file's bytes to FilesProcessedBytesCount.
 */
using TalteNo.Core.IO;
using System.Collections.Generic;

namespace TalteNo.Apps.Updating.Installation
{
    public class InstallState
    {
        public List<InstallPackagePatchFileTask> CurrentInstallPackagePatchFileTasks { get; } = new List<InstallPackagePatchFileTask>();
        public List<InstallPackagePatchFileTask> InstallPackagePatchFileTasksQueue { get; } = new List<InstallPackagePatchFileTask>();
        public InstallPackageDataFileTask CurrentInstallPackageDataFileTask = null;
        public BytesCount FilesProcessedBytesCount = new BytesCount(0);
    }
}
