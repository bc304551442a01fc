/*
 * Moves a file onto newPath and replaces a file already there, behind the same
 * delegate-and-handler wrapper as MoveFile. Each pass of Execute's loop checks for a directory at
 * the target, deletes an existing target file that is not the source, and calls File.Move. An
 * IOException that is not a missing-file error makes it sleep one second and try again. A missing
 * source or denied access becomes a typed exception at once, with no retry. DelegateExecute passes
 * UnauthorizedAccess, NotExistingFile and ConflictingDir to their optional handlers and wraps
 * anything else as FunctionFatalError.
 */
using TalteNo.Core.CSharp;
using System;
using Autofac;
using System.IO;
using System.Threading;

namespace TalteNo.Core.IO {

    /// <summary>
    /// Moves a file over whatever file sits at newPath, retrying every second, up to MaxAttempts
    /// times, while an IO error such as a lock gets in the way.
    /// </summary>
    public class MoveFileOverwrite {
        /// <summary>
        /// The filter ++attempts &lt; MaxAttempts lets failures 1 to 9 retry, and the 10th failure
        /// makes it false. That allows at most ten passes and nine one-second waits, about nine
        /// seconds, before the IOException escapes.
        /// </summary>
        private const int MaxAttempts = 10;

        void Execute(Path path, Path newPath) {
            try {
                bool moved = false;
                int attempts = 0;
                do {
                    try {
                        // A directory at the destination ends the call at once. It is never
                        // deleted or retried.
                        if (new DirectoryInfo(newPath).Exists) {
                            throw new ConflictingDir(newPath);
                        }
                        // GetFullPath resolves relative forms first. For example, "data/../a.txt"
                        // and "a.txt" in the same working directory count as one path, and then
                        // the target is not deleted, because it is the source itself.
                        bool samePath = string.Equals(System.IO.Path.GetFullPath(path),
                            System.IO.Path.GetFullPath(newPath), StringComparison.Ordinal);
                        if (!samePath && new FileInfo(newPath).Exists) {
                            // The target is deleted before the move. If the move then fails, the
                            // old target is already gone and the next pass just moves the file.
                            File.Delete(newPath);
                        }
                        // If a file reappears at newPath between the delete and this call,
                        // File.Move throws an IOException and the loop retries, deleting it again
                        // on the next pass.
                        File.Move(path, newPath);
                        moved = true;
                    } catch (DirectoryNotFoundException exception) {
                        // DirectoryNotFoundException and FileNotFoundException derive from
                        // IOException but are caught first, so a missing source is reported at
                        // once and never retried.
                        throw new NotExistingFile(path, exception);
                    } catch (FileNotFoundException exception) {
                        throw new NotExistingFile(path, exception);
                    } catch (IOException exception) when (++attempts < MaxAttempts) {
                        // The outer try catches only UnauthorizedAccessException, so the
                        // IOException left after the last pass goes on to DelegateExecute, which
                        // logs it and throws FunctionFatalError.
                        LogWarning("Retrying in 1 second...", exception);
                        Thread.Sleep(1000);
                    }
                } while (!moved);
            } catch (UnauthorizedAccessException exception) {
                // UnauthorizedAccessException is not an IOException, so the retry filter never
                // sees it, and a denied delete or move ends the loop on its first occurrence.
                throw new UnauthorizedAccess(exception);
            }
        }

        public LogDelegate Log {
            get;
        }

        public BeginLogRegionDelegate BeginLogRegion {
            get;
        }

        public EndLogRegionDelegate EndLogRegion {
            get;
        }

        public MoveFileOverwrite(LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion) {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Null handlers rethrow their typed error, and handled errors return null. Anything else
        /// becomes FunctionFatalError, except cancellation and errors that already are
        /// FunctionFatalError.
        /// </summary>
        object DelegateExecute(Path path, Path newPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir) {
            // Both paths are checked before the try, so a bad argument is not wrapped in
            // FunctionFatalError.
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(newPath, nameof(newPath));
            try {
                Execute(path, newPath);
                return null;
            } catch (UnauthorizedAccess exception) {
                if (onUnauthorizedAccess == null) { throw; }
                onUnauthorizedAccess(exception);
                // A handled error returns null, the same as a successful move, so the return value
                // does not show which one happened.
                return null;
            } catch (NotExistingFile exception) {
                if (onNotExistingFile == null) { throw; }
                onNotExistingFile(exception);
                return null;
            } catch (ConflictingDir exception) {
                if (onConflictingDir == null) { throw; }
                onConflictingDir(exception);
                return null;
            } catch (OperationCanceledException) {
                LogInfo("MoveFileOverwrite has been cancelled.");
                throw;
            } catch (FunctionFatalError) {
                LogError("MoveFileOverwrite failed due to other function failure.");
                throw;
            } catch (Exception exception) {
                LogError("MoveFileOverwrite finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate holds this instance and its logging delegates for as long as
        /// callers keep it.
        /// </summary>
        public MoveFileOverwriteDelegate GetDelegate() {
            return DelegateExecute;
        }

        /// <summary>
        /// With Autofac's default lifetime, each resolution of MoveFileOverwriteDelegate builds a
        /// new instance from the three logging delegates.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder) {
            builder.Register(context =>
            {
                var service = new MoveFileOverwrite(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
                   );
                return service.GetDelegate();
            });
        }

        void LogTrace(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        void LogInfo(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        void LogWarning(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        void LogError(string message, Exception exception = null) {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
