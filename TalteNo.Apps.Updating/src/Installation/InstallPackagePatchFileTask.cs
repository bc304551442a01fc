/*
 * Record of one patch-file job. The app path, version patch id, patch file path and patched file
 * path are fixed at construction. The mutable public fields start at zero bytes, false, false and
 * null.
 */
using TalteNo.Core.IO;
using System;

namespace TalteNo.Apps.Updating.Installation
{
    public class InstallPackagePatchFileTask
    {
        public AppPath FilePath { get; }
        public AppVersionPatchId VersionPatchId { get; }
        public Path PatchFilePath { get; }
        public Path PatchedFilePath { get; }

        public BytesCount FileProcessedBytesCount = new BytesCount(0);
        public bool IsPatchingFinished = false;
        public bool MoveTargetFile = false;
        public Exception PatchingException = null;

        public InstallPackagePatchFileTask(AppPath filePath, AppVersionPatchId versionPatchId, Path patchFilePath, Path patchedFilePath)
        {
            FilePath = filePath;
            VersionPatchId = versionPatchId;
            PatchFilePath = patchFilePath;
            PatchedFilePath = patchedFilePath;
        }
    }
}
