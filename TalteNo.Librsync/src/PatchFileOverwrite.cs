/*
 * Patches a file in place by applying a librsync delta to it. The PatchFile delegate writes the
 * result into a file inside a temporary directory, and MoveFileOverwrite then moves that file over
 * the original. The temporary file is needed because PatchFile rejects a target that already
 * exists, and the original always exists here. DelegateExecute validates the paths and routes
 * failures to optional handlers the same way PatchFile does, and RegisterInContainer exposes the
 * operation as a PatchFileOverwriteDelegate built from delegates resolved from the container.
 */
using System;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Librsync
{
    /// <summary>
    /// Unlike PatchFileDelegate, it has no target path and no conflict handlers, because the output
    /// location is internal. A null handler lets its exception propagate.
    /// </summary>
    public delegate object PatchFileOverwriteDelegate(Path path, Path diffPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
        HandleExceptionDelegate<FilePatchingFailure> onFilePatchingFailure,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
        HandleExceptionDelegate<NotExistingDiffFile> onNotExistingDiffFile);

    public class PatchFileOverwrite
    {
        /// <summary>
        /// Order matters: the original is replaced only after the patch into the temporary file has
        /// succeeded, so a failed patch leaves the original untouched.
        /// </summary>
        private void Execute(Path path, Path diffPath)
        {
            // The temporary directory is disposed when the block exits, whether the steps succeed
            // or throw.
            using (ITempDirDisposable tempDir = GetTempDir(null))
            {
                // Catches a null result from GetTempDir here, before tempDir.Path is read.
                Assert.IsNotNullFromDelegate(tempDir);

                // The temporary file gets a fixed name inside the new directory; PatchFile
                // requires that nothing exists at that path yet.
                Path tempFilePath = CombinePath(tempDir.Path, new Path("tempFile"));

                // The unauthorized-access, patching-failure, missing-file and missing-diff
                // handlers are null, so PatchFile rethrows those exceptions and DelegateExecute
                // below reports them through this operation's own handlers. A file or directory
                // already at the temporary path is treated as impossible and becomes
                // UnpredictedException.
                PatchFile(path, diffPath, tempFilePath,
                    null,
                    null,
                    null,
                    null,
                    e => throw new UnpredictedException(e),
                    e => throw new UnpredictedException(e));
                // The first handler is null, so that exception propagates; the other two turn
                // their cases into UnpredictedException.
                MoveFileOverwrite(tempFilePath, path, 
                    null, 
                    e => throw new UnpredictedException(e),
                    e => throw new UnpredictedException(e));
            }
        }

        /// <summary>
        /// Injected collaborators, each asserted non-null by the constructor.
        /// </summary>
        public PatchFileDelegate PatchFile { get; }
        public GetTempDirDelegate GetTempDir { get; }
        public MoveFileOverwriteDelegate MoveFileOverwrite { get; }

        public CombinePathDelegate CombinePath { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public PatchFileOverwrite(
            PatchFileDelegate patchFile,
            GetTempDirDelegate getTempDir,
            MoveFileOverwriteDelegate moveFileOverwrite,
            CombinePathDelegate combinePath,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(patchFile);
            Assert.IsNotNull(getTempDir);
            Assert.IsNotNull(moveFileOverwrite);
            Assert.IsNotNull(combinePath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            PatchFile = patchFile;
            GetTempDir = getTempDir;
            MoveFileOverwrite = moveFileOverwrite;
            CombinePath = combinePath;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Same handler contract as PatchFile: a supplied handler receives the exception and the
        /// call returns null, while a null handler lets the exception propagate. Path validation
        /// happens before the try, so its exceptions are not wrapped.
        /// </summary>
        private object DelegateExecute(Path path, Path diffPath,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<FilePatchingFailure> onFilePatchingFailure,
            HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
            HandleExceptionDelegate<NotExistingDiffFile> onNotExistingDiffFile)
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(diffPath, nameof(diffPath));

            try
            {
                Execute(path, diffPath);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(e);
                return null;
            }
            catch (FilePatchingFailure e)
            {
                if (onFilePatchingFailure == null)
                {
                    throw;
                }

                onFilePatchingFailure(e);
                return null;
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile == null)
                {
                    throw;
                }

                onNotExistingFile(e);
                return null;
            }
            catch (NotExistingDiffFile e)
            {
                if (onNotExistingDiffFile == null)
                {
                    throw;
                }

                onNotExistingDiffFile(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("PatchFileOverwrite has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("PatchFileOverwrite failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("PatchFileOverwrite finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public PatchFileOverwriteDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Resolves PatchFileDelegate from the container, so PatchFile must also be registered,
        /// which AssemblyModule does.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(
                    context => new PatchFileOverwrite(
                        context.Resolve<PatchFileDelegate>(),
                        context.Resolve<GetTempDirDelegate>(),
                        context.Resolve<MoveFileOverwriteDelegate>(),
                        context.Resolve<CombinePathDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    ).GetDelegate()
                );
        }

        /// <summary>
        /// Level-specific wrappers that build a LogMessage and send it to the injected Log
        /// delegate.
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
