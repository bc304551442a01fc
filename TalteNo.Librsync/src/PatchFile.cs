/*
 * Applies a librsync delta to a basis file and writes the result to a new target path through the
 * native rs_rdiff_patch entry point. Execute first checks that the basis and the diff exist and
 * that nothing occupies the target. It then picks the native bindings for the current platform and
 * converts the paths into the form that platform needs. DelegateExecute wraps Execute, sends each
 * expected failure to an optional caller handler and wraps unexpected ones in FunctionFatalError.
 * Callers get the operation as the PatchFileDelegate returned by GetDelegate, which
 * RegisterInContainer places in an Autofac container.
 */
using System;
using System.Runtime.InteropServices;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Librsync
{
    /// <summary>
    /// Signature of the patch operation. Each handler is optional: when it is null the matching
    /// exception propagates, and when it is given it receives the exception and the call returns
    /// null.
    /// </summary>
    public delegate object PatchFileDelegate(Path path, Path diffPath, Path targetPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
        HandleExceptionDelegate<FilePatchingFailure> onFilePatchingFailure,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
        HandleExceptionDelegate<NotExistingDiffFile> onNotExistingDiffFile,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir);

    public class PatchFile
    {
        /// <summary>
        /// Common shape of all the rs_rdiff_patch bindings below, so several library names can be
        /// tried behind one delegate. The int result is librsync's status code, and 0 means
        /// success.
        /// </summary>
        private delegate int NativePatchDelegate(string basisFile, string deltaFile, string newFile);
        
        /// <summary>
        /// Each platform has two bindings that differ only in library file name, with and without
        /// the lib prefix. The runtime resolves a DllImport library on its first call, so an
        /// unavailable name shows up as an exception from that call, which GetNativePatchDelegate
        /// catches before it tries the next binding.
        /// </summary>
        [DllImport("rsync_linux_x64", EntryPoint = "rs_rdiff_patch")]
        private static extern int rsync_linux_x64_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("librsync_linux_x64", EntryPoint = "rs_rdiff_patch")]
        private static extern int librsync_linux_x64_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("rsync_linux_x86", EntryPoint = "rs_rdiff_patch")]
        private static extern int rsync_linux_x86_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("librsync_linux_x86", EntryPoint = "rs_rdiff_patch")]
        private static extern int librsync_linux_x86_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        /// <summary>
        /// macOS also has .bundle-named variants, which Execute passes after the plain names, so
        /// they are tried last.
        /// </summary>
        [DllImport("rsync_osx_x64.bundle", EntryPoint = "rs_rdiff_patch")]
        private static extern int rsync_bundle_osx_x64_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("librsync_osx_x64.bundle", EntryPoint = "rs_rdiff_patch")]
        private static extern int librsync_bundle_osx_x64_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("rsync_osx_x64", EntryPoint = "rs_rdiff_patch")]
        private static extern int rsync_osx_x64_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("librsync_osx_x64", EntryPoint = "rs_rdiff_patch")]
        private static extern int librsync_osx_x64_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("rsync_win_x64", EntryPoint = "rs_rdiff_patch")]
        private static extern int rsync_win_x64_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("librsync_win_x64", EntryPoint = "rs_rdiff_patch")]
        private static extern int librsync_win_x64_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("rsync_win_x86", EntryPoint = "rs_rdiff_patch")]
        private static extern int rsync_win_x86_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        [DllImport("librsync_win_x86", EntryPoint = "rs_rdiff_patch")]
        private static extern int librsync_win_x86_rs_rdiff_patch(string basisFile, string deltaFile, string newFile);

        /// <summary>
        /// Throws NotExistingFile, NotExistingDiffFile, ConflictingFile or ConflictingDir before
        /// any native code runs, so librsync never receives a missing input or an occupied target;
        /// on success the patched content is at targetPath.
        /// </summary>
        private void Execute(Path path, Path diffPath, Path targetPath)
        {
            if (!DoesFileExist(path, null))
            {
                throw new NotExistingFile(path);
            }

            if (!DoesFileExist(diffPath, null))
            {
                throw new NotExistingDiffFile(diffPath);
            }

            // The target must be absent both as a file and as a directory; for example, an
            // existing empty folder at targetPath still fails with ConflictingDir.
            if (DoesFileExist(targetPath, null))
            {
                throw new ConflictingFile(targetPath);
            }

            if (DoesDirExist(targetPath, null))
            {
                throw new ConflictingDir(targetPath);
            }

            NativePatchDelegate nativePatch;
            
            // Binding order matters: the rsync-named library is tried first, and the
            // librsync-named one only if calling the first throws, for example because it cannot
            // be loaded.
            switch (GetCurrentPlatformType())
            {
                case PlatformType.Win64:
                    nativePatch = GetNativePatchDelegate(
                        rsync_win_x64_rs_rdiff_patch,
                        librsync_win_x64_rs_rdiff_patch);
                    break;

                case PlatformType.Win32:
                    nativePatch = GetNativePatchDelegate(
                        rsync_win_x86_rs_rdiff_patch,
                        librsync_win_x86_rs_rdiff_patch);
                    break;

                case PlatformType.Linux64:
                    nativePatch = GetNativePatchDelegate(
                        rsync_linux_x64_rs_rdiff_patch,
                        librsync_linux_x64_rs_rdiff_patch);
                    break;

                case PlatformType.Linux32:
                    nativePatch = GetNativePatchDelegate(
                        rsync_linux_x86_rs_rdiff_patch,
                        librsync_linux_x86_rs_rdiff_patch);
                    break;

                case PlatformType.Osx64:
                    nativePatch = GetNativePatchDelegate(
                        rsync_osx_x64_rs_rdiff_patch,
                        librsync_osx_x64_rs_rdiff_patch,
                        rsync_bundle_osx_x64_rs_rdiff_patch,
                        librsync_bundle_osx_x64_rs_rdiff_patch);
                    break;

                // A platform missing from this switch, or from the path switch below, ends in
                // ArgumentOutOfRangeException, which DelegateExecute logs and wraps in
                // FunctionFatalError.
                default:
                    throw new ArgumentOutOfRangeException();
            }

            string platformPath = (string) path;
            string platformDiffPath = (string) diffPath;
            string platformTargetPath = (string) targetPath;

            // handle windows paths that are longer than 260 chars
            switch (GetCurrentPlatformType())
            {
                case PlatformType.Linux64:
                case PlatformType.Linux32:
                case PlatformType.Osx64:
                    platformPath = (string) path;
                    platformDiffPath = (string) diffPath;
                    platformTargetPath = (string) targetPath;
                    break;
                // Windows paths get the \\?\ extended-length prefix, and forward slashes become
                // backslashes because the prefix turns off the system's separator normalization;
                // for example, C:/data/a.bin becomes \\?\C:\data\a.bin.
                case PlatformType.Win64:
                case PlatformType.Win32:
                    platformPath = "\\\\?\\" + path.Value.Replace("/", "\\");
                    platformDiffPath = "\\\\?\\" + diffPath.Value.Replace("/", "\\");
                    platformTargetPath = "\\\\?\\" + targetPath.Value.Replace("/", "\\");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // A binding that returns ends the search in GetNativePatchDelegate, whatever code it
            // returns. Only an exception moves on to the next binding, so a nonzero code is never
            // retried with another library.
            int errorCode = nativePatch(platformPath, platformDiffPath, platformTargetPath);

            // Any nonzero status becomes FilePatchingFailure; for example, a return of 2 gives
            // ErrorCode 2. The exception carries the caller's unprefixed paths, not the
            // Windows-converted ones.
            if (errorCode != 0)
            {
                throw new FilePatchingFailure(path, diffPath, targetPath, errorCode);
            }
        }

        /// <summary>
        /// Builds a delegate that calls the given bindings in order and returns the first result
        /// obtained without an exception, logging each exception as a warning and swallowing it. If
        /// every binding throws, or none was given, it throws UnpredictedCondition. Nothing is
        /// cached, so the search, including any library load that failed before, runs again on
        /// every call.
        /// </summary>
        private NativePatchDelegate GetNativePatchDelegate(params NativePatchDelegate[] possible)
        {
            return (string basisFile, string deltaFile, string newFile) =>
            {
                foreach (NativePatchDelegate nativePatch in possible)
                {
                    try
                    {
                        return nativePatch(basisFile, deltaFile, newFile);
                    }
                    catch (Exception e)
                    {
                        LogWarning("NativePatch call failure.", e);
                    }
                }

                throw new UnpredictedCondition("Cannot find valid NativePatch call.");
            };
        }

        /// <summary>
        /// Injected collaborators that supply platform detection, existence checks and logging; the
        /// constructor asserts that each is non-null.
        /// </summary>
        public GetCurrentPlatformTypeDelegate GetCurrentPlatformType { get; }

        public DoesFileExistDelegate DoesFileExist { get; }

        public DoesDirExistDelegate DoesDirExist { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public PatchFile(
            GetCurrentPlatformTypeDelegate getCurrentPlatformType,
            DoesFileExistDelegate doesFileExist,
            DoesDirExistDelegate doesDirExist,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // All six dependencies are required, so a null one fails at construction instead of at
            // the first patch.
            Assert.IsNotNull(getCurrentPlatformType);
            Assert.IsNotNull(doesFileExist);
            Assert.IsNotNull(doesDirExist);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetCurrentPlatformType = getCurrentPlatformType;

            DoesFileExist = doesFileExist;
            DoesDirExist = doesDirExist;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Implements PatchFileDelegate. The Arg checks run outside the try, so their exceptions
        /// reach the caller unwrapped. Inside the try, each domain exception goes to its handler if
        /// one was supplied and is otherwise rethrown unchanged; when handled, the return value is
        /// null.
        /// </summary>
        private object DelegateExecute(Path path, Path diffPath, Path targetPath,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<FilePatchingFailure> onFilePatchingFailure,
            HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
            HandleExceptionDelegate<NotExistingDiffFile> onNotExistingDiffFile,
            HandleExceptionDelegate<ConflictingFile> onConflictingFile,
            HandleExceptionDelegate<ConflictingDir> onConflictingDir
            )
        {
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(diffPath, nameof(diffPath));
            Arg.IsValid(targetPath, nameof(targetPath));

            try
            {
                Execute(path, diffPath, targetPath);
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
            catch (ConflictingFile e)
            {
                if (onConflictingFile == null)
                {
                    throw;
                }

                onConflictingFile(e);
                return null;
            }
            catch (ConflictingDir e)
            {
                if (onConflictingDir == null)
                {
                    throw;
                }

                onConflictingDir(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("PatchFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("PatchFile failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                LogError("PatchFile finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Returns DelegateExecute bound to this instance, so the delegate keeps the injected
        /// dependencies alive for as long as it is held.
        /// </summary>
        public PatchFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for PatchFileDelegate. Each resolution builds a new PatchFile from
        /// the container's delegates and hands out only its delegate; Autofac's default lifetime
        /// applies, so a fresh instance is made for each dependency.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(
                    context => new PatchFile(
                        context.Resolve<GetCurrentPlatformTypeDelegate>(),
                        context.Resolve<DoesFileExistDelegate>(),
                        context.Resolve<DoesDirExistDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    ).GetDelegate()
                );
        }

        /// <summary>
        /// Logging helpers that wrap a message and an optional exception in a LogMessage at a fixed
        /// level and pass it to the injected Log delegate.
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
