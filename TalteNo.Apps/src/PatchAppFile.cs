/*
 * Patches one existing application file in place from a patch file, then records the patch's
 * target version for that file in the app's metadata. All work goes through delegates injected by
 * the constructor. GetDelegate exposes DelegateExecute as a PatchAppFileDelegate, and
 * RegisterInContainer lets Autofac build it. DelegateExecute validates arguments, runs Execute and
 * sorts exceptions: four expected types go to optional caller handlers, while cancellation and
 * FunctionFatalError are logged and rethrown. Anything else is logged and wrapped in
 * FunctionFatalError.
 */
using System;
using System.Diagnostics;
using System.IO;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Librsync;

namespace TalteNo.Apps
{
    /// <summary>
    /// Overwrites application file with file according to the patch file.
    /// </summary>
    public class PatchAppFile
    {
        /// <summary>
        /// Gets app entry information.
        /// </summary>
        public GetAppEntryInfoDelegate GetAppEntryInfo { get; }

        /// <summary>
        /// Gets app entry's full path.
        /// </summary>
        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }

        /// <summary>
        /// Sets app meta data entry.
        /// </summary>
        public SetAppMetaDataEntryDelegate SetAppMetaDataEntry { get; }

        /// <summary>
        /// Overwrites file according to the patch file.
        /// </summary>
        public PatchFileOverwriteDelegate PatchFileOverwrite { get; }

        /// <summary>
        /// Logs a message.
        /// </summary>
        public LogDelegate Log { get; }

        /// <summary>
        /// Called when a log region begins.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion { get; }

        /// <summary>
        /// Called when a log region ends.
        /// </summary>
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency is required; each delegate is asserted non-null before it is stored for
        /// the instance's lifetime.
        /// </summary>
        public PatchAppFile(
            GetAppEntryInfoDelegate getAppEntryInfo,
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            SetAppMetaDataEntryDelegate setAppMetaDataEntry,
            PatchFileOverwriteDelegate patchFileOverwrite,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(setAppMetaDataEntry);
            Assert.IsNotNull(patchFileOverwrite);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntryInfo = getAppEntryInfo;
            GetAppEntryFullPath = getAppEntryFullPath;
            SetAppMetaDataEntry = setAppMetaDataEntry;
            PatchFileOverwrite = patchFileOverwrite;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Order matters: the metadata entry is written only after PatchFileOverwrite returns, so
        /// if patching throws, this call leaves the file's recorded version untouched.
        /// </summary>
        private void Execute(App app, AppPath path, Core.IO.Path patchFilePath, AppVersionPatchId versionPatchId)
        {
            AppEntryInfo? appFileInfo = GetAppEntryInfo(app, path);

            // A missing entry (no info) and a directory are both reported as NotExistingAppFile,
            // so only an existing non-directory entry is patched.
            if (!appFileInfo.HasValue || appFileInfo.Value.Type == AppEntryType.Directory)
            {
                throw new NotExistingAppFile(app, path);
            }

            Core.IO.Path appFilePath = GetAppEntryFullPath(app, path);

            // A patching failure is rethrown as AppFilePatchingFailure carrying the app, app path
            // and patch path. A missing file at this point becomes UnpredictedException, since the
            // entry's existence was checked just above.
            PatchFileOverwrite(
                appFilePath,
                patchFilePath,
                null,
                (FilePatchingFailure e) => { throw new AppFilePatchingFailure(app, path, patchFilePath, e); },
                (NotExistingFile e) => { throw new UnpredictedException(e); },
                null);

            // Reached only when the overwrite returned without throwing; stores
            // versionPatchId.TargetVersionId as this path's metadata entry.
            SetAppMetaDataEntry(app, path, versionPatchId.TargetVersionId);
        }

        /// <summary>
        /// Each handler is optional. When it is non-null, the matching exception is passed to it
        /// and the method returns null instead of throwing. When it is null, the exception is
        /// rethrown unchanged. Every return path here yields null.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPath path,
            Core.IO.Path patchFilePath,
            AppVersionPatchId versionPatchId,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingAppFile> onNotExistingAppFile,
            HandleExceptionDelegate<NotExistingDiffFile> onNotExistingDiffFile,
            HandleExceptionDelegate<AppFilePatchingFailure> onAppFilePatchingFailure)
        {
            // Checked before the try block, so an argument failure is not logged or wrapped in
            // FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(patchFilePath, nameof(patchFilePath));
            Arg.IsValid(versionPatchId, nameof(versionPatchId));

            try
            {
                Execute(app, path, patchFilePath, versionPatchId);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess != null)
                {
                    onUnauthorizedAccess(e);
                    return null;
                }

                throw;
            }
            catch (NotExistingAppFile e)
            {
                if (onNotExistingAppFile != null)
                {
                    onNotExistingAppFile(e);
                    return null;
                }

                throw;
            }
            catch (NotExistingDiffFile e)
            {
                if (onNotExistingDiffFile != null)
                {
                    onNotExistingDiffFile(e);
                    return null;
                }

                throw;
            }
            catch (AppFilePatchingFailure e)
            {
                if (onAppFilePatchingFailure != null)
                {
                    onAppFilePatchingFailure(e);
                    return null;
                }

                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown as is, so it is not turned
                // into a fatal error.
                LogInfo("PatchAppFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a called function is already wrapped, so it is logged
                // and rethrown without a second wrapper.
                LogError("PatchAppFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any exception not matched above is logged with its details and wrapped. A caller
                // built the same way then rethrows it through its own FunctionFatalError clause
                // instead of wrapping it again.
                LogError("PatchAppFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public PatchAppFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory that resolves the seven dependencies, builds an instance and returns
        /// its delegate, so the Autofac service is PatchAppFileDelegate rather than this class.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new PatchAppFile(
                context.Resolve<GetAppEntryInfoDelegate>(),
                context.Resolve<GetAppEntryFullPathDelegate>(),
                context.Resolve<SetAppMetaDataEntryDelegate>(),
                context.Resolve<PatchFileOverwriteDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each of these helpers wraps the message and optional exception in a LogMessage of its
        /// own level and passes it to Log.
        /// </summary>
        private void LogTrace(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
