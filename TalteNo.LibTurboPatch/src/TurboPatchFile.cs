/*
 * Applies a diff file to a target file through a native turbopatch library, and exposes this as a
 * delegate resolved from Autofac. RegisterInContainer builds a TurboPatchFile from delegates the
 * container supplies and registers the result of its GetDelegate. Calling that delegate runs
 * DelegateExecute, which validates the paths and then runs Execute. Execute checks that both files
 * exist, picks the native entry point for the current platform and calls it. It turns a nonzero
 * return into a FilePatchingFailure, which is also reported to Sentry. DelegateExecute routes each
 * known exception to its optional handler, rethrows it when no handler is given, and wraps
 * unexpected exceptions in FunctionFatalError.
 */
using System;
using System.Runtime.InteropServices;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using NotExistingFile = TalteNo.Core.IO.NotExistingFile;
using Sentry;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.LibTurboPatch
{
    /// <summary>
    /// Callers invoke this signature to patch a file. Any handler argument may be null, in which
    /// case that exception type propagates instead of being handled. DelegateExecute, the shown
    /// implementation, always returns null.
    /// </summary>
    public delegate object TurboPatchFileDelegate(
        Path path,
        Path diffPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
        HandleExceptionDelegate<FilePatchingFailure> onFilePatchingFailure,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
        HandleExceptionDelegate<NotExistingDiffFile> onNotExistingDiffFile,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir
    );

    public class TurboPatchFile
    {
        /// <summary>
        /// Both P/Invoke entry points share this shape, so GetNativePatchDelegate can try them
        /// interchangeably. The int is the native status, and Execute treats 0 as success.
        /// </summary>
        private delegate int NativePatchDelegate(string basisFile, string deltaFile);

        /// <summary>
        /// The native library is only loaded on the first call. A library missing for this OS
        /// therefore surfaces as an exception at call time, and GetNativePatchDelegate catches it.
        /// </summary>
        [DllImport("libturbopatch_linux_x64", EntryPoint = "tp_patch")]
        private static extern int turbopatch_linux_x64_tp_patch(string basisFile, string deltaFile);

        [DllImport("turbopatch_win_x64", EntryPoint = "tp_patch")]
        private static extern int turbopatch_win_x64_tp_patch(string basisFile, string deltaFile);

        /// <summary>
        /// Existence checks come first so that a missing input yields a typed exception that
        /// DelegateExecute can route to a handler, rather than an opaque native error code.
        /// </summary>
        private void Execute(Path path, Path diffPath)
        {
            if (!DoesFileExist(path))
            {
                throw new NotExistingFile(path);
            }

            if (!DoesFileExist(diffPath))
            {
                throw new NotExistingDiffFile(diffPath);
            }

            NativePatchDelegate nativePatch;

            // The 32-bit and 64-bit variants of an OS map to the same x64 entry point. Any other
            // platform value throws ArgumentOutOfRangeException, which DelegateExecute wraps in
            // FunctionFatalError.
            switch (GetCurrentPlatformType())
            {
                case PlatformType.Linux64:
                case PlatformType.Linux32:
                    nativePatch = GetNativePatchDelegate(turbopatch_linux_x64_tp_patch);
                    break;
                case PlatformType.Win64:
                case PlatformType.Win32:
                    nativePatch = GetNativePatchDelegate(turbopatch_win_x64_tp_patch);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Path is converted to string through its explicit cast before it crosses into native
            // code.
            var errorCode = nativePatch((string) path, (string) diffPath);
            
            // A nonzero code means the native patch failed. The exception is built first so that
            // the same instance is both reported and thrown.
            if (errorCode != 0)
            {
                var exception = new FilePatchingFailure(path, diffPath, errorCode);
                
                SentryOptions sentryOptions = new SentryOptions
                {
                    Dsn = new Dsn("https://SENTRY_PUBLIC_KEY@o0.ingest.sentry.io/0"),
                    Release = "1.0.0"
                };

                // Send the error to sentry.io
                using (var sentryClient = new SentryClient(sentryOptions))
                {
                    // The client is disposed right after the capture, so a new client is created
                    // for every failed patch.
                    var myEvent = new SentryEvent(exception);
                    sentryClient.CaptureEvent(myEvent);
                }

                // Thrown after reporting, so DelegateExecute receives a FilePatchingFailure and
                // can hand it to onFilePatchingFailure.
                throw exception;
            }
        }

        /// <summary>
        /// Wraps the candidate entry points into one delegate that tries them in order and returns
        /// the status of the first one that does not throw. A nonzero status still counts as a
        /// successful call and is returned, not skipped. Example: if the first candidate throws
        /// DllNotFoundException and the second returns 3, the wrapper logs one warning and returns
        /// 3.
        /// </summary>
        private NativePatchDelegate GetNativePatchDelegate(params NativePatchDelegate[] possible)
        {
            return (basisFile, deltaFile) =>
            {
                int result = 0;
                
                foreach (var nativePatchDelegate in possible)
                {
                    try
                    {
                        result = nativePatchDelegate(basisFile, deltaFile);
                    }
                    catch (Exception e)
                    {
                        LogWarning("NativePatch call failure.", e);
                        continue;
                    }

                    return result;
                }

                // Reached only when every candidate threw, or when no candidates were given.
                throw new UnpredictedCondition("Cannot find valid NativePatch call.");
            };
        }

        /// <summary>
        /// These are the injected dependencies. Execute consults the platform probe and the
        /// file-existence check, and Log backs the Log helpers below.
        /// </summary>
        public GetCurrentPlatformTypeDelegate GetCurrentPlatformType { get; }
        public DoesFileExistDelegate DoesFileExist { get; }
        public DoesDirExistDelegate DoesDirExist { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public TurboPatchFile(
            GetCurrentPlatformTypeDelegate getCurrentPlatformType,
            DoesFileExistDelegate doesFileExist,
            DoesDirExistDelegate doesDirExist,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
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
        /// Body of the public delegate. Each expected exception type goes to its handler if one was
        /// given, and the call then returns null as if it had succeeded. A null handler rethrows
        /// the original exception unchanged.
        /// </summary>
        private object DelegateExecute(
            Path path,
            Path diffPath,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<FilePatchingFailure> onFilePatchingFailure,
            HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
            HandleExceptionDelegate<NotExistingDiffFile> onNotExistingDiffFile,
            HandleExceptionDelegate<ConflictingFile> onConflictingFile,
            HandleExceptionDelegate<ConflictingDir> onConflictingDir)
        {
            // Arguments are validated before the try block, so a rejection here is not routed to
            // any handler or wrapped in FunctionFatalError.
            Arg.IsValid(path, "path");
            Arg.IsValid(diffPath, "diffPath");

            try
            {
                Execute(path, diffPath);

                // Every path that does not throw returns null; the object return carries no
                // result.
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
                // Cancellation is logged and rethrown as it is, so callers can still recognise it
                // instead of receiving a FunctionFatalError.
                LogInfo("TurboPatchFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // An existing FunctionFatalError is rethrown unwrapped, so it is not nested inside
                // another one.
                LogError("TurboPatchFile failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Anything unexpected, such as the ArgumentOutOfRangeException for an unknown
                // platform, is logged and wrapped in a FunctionFatalError built from the original
                // exception.
                LogError("TurboPatchFile finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        /// <summary>
        /// Gets the delegate that can be used to execute this function.
        /// </summary>
        /// <returns>Delegate</returns>
        public TurboPatchFileDelegate GetDelegate()
        {
            // The method-group conversion binds the delegate to this instance, so the delegate
            // keeps the injected dependencies alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The registered service type is TurboPatchFileDelegate, inferred from the lambda's
            // return type. Under Autofac's default lifetime, a new TurboPatchFile is built on each
            // resolution. All six dependency delegates must already be registered, or Resolve
            // throws.
            builder.Register(context =>
            {
                var patch = new TurboPatchFile(
                    context.Resolve<GetCurrentPlatformTypeDelegate>(),
                    context.Resolve<DoesFileExistDelegate>(),
                    context.Resolve<DoesDirExistDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return patch.GetDelegate();
            });
        }
        
        // Logging

        private void LogTrace(string message, Exception exception = null)
        {
            // Each helper wraps the message and optional exception in a LogMessage at a fixed
            // level and passes it to the injected Log delegate.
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
