/*
 * Wraps a single file move that never overwrites as a delegate that Autofac hands out.
 * DelegateExecute validates both paths, then Execute checks the destination, has the injected
 * CreateParentDir build the folders above it and calls File.Move, turning missing-source and
 * access errors into typed exceptions. DelegateExecute passes each typed error to its optional
 * handler and logs and wraps other failures, so a caller sees a null result, a typed error or
 * FunctionFatalError. Unlike the overwrite and read classes, there is no retry loop, so one IO
 * failure ends the call.
 */
using TalteNo.Core.CSharp;
using System;
using Autofac;
using System.IO;

namespace TalteNo.Core.IO {

    /// <summary>
    /// Moves a file to a new path, refusing to replace anything already there and creating missing
    /// parent directories first.
    /// </summary>
    public class MoveFile {
        void Execute(Path path, Path newPath) {
            try {
                // Both checks run before the move, so an existing file or directory at newPath
                // comes back as a typed conflict instead of an IOException.
                if (new FileInfo(newPath).Exists) {
                    throw new ConflictingFile(newPath);
                }
                if (new DirectoryInfo(newPath).Exists) {
                    throw new ConflictingDir(newPath);
                }
                // CreateParentDir runs before the source is checked, so a missing source can still
                // leave newly created parent directories behind.
                CreateParentDir(newPath, null, null);
                // If a file appears at newPath after the checks above, File.Move throws an
                // IOException that nothing here catches, and DelegateExecute wraps it as
                // FunctionFatalError.
                File.Move(path, newPath);
            } catch (DirectoryNotFoundException exception) {
                // Whichever step raises it, the missing folder is reported against path, not
                // newPath.
                throw new NotExistingFile(path, exception);
            } catch (FileNotFoundException exception) {
                throw new NotExistingFile(path, exception);
            } catch (UnauthorizedAccessException exception) {
                throw new UnauthorizedAccess(exception);
            }
        }

        /// <summary>
        /// Execute calls this injected delegate to create the folders above newPath before the
        /// move.
        /// </summary>
        public CreateParentDirDelegate CreateParentDir {
            get;
        }

        /// <summary>
        /// Every Log helper at the end of the class sends its message through this delegate.
        /// </summary>
        public LogDelegate Log {
            get;
        }

        public BeginLogRegionDelegate BeginLogRegion {
            get;
        }

        public EndLogRegionDelegate EndLogRegion {
            get;
        }

        public MoveFile(CreateParentDirDelegate createParentDir,
        LogDelegate log,
        BeginLogRegionDelegate beginLogRegion,
        EndLogRegionDelegate endLogRegion) {
            Assert.IsNotNull(createParentDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            CreateParentDir = createParentDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Each handler is optional. A null handler rethrows that typed error, and a handled one
        /// returns null. Unhandled errors of other kinds become FunctionFatalError after logging.
        /// </summary>
        object DelegateExecute(Path path, Path newPath,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
        HandleExceptionDelegate<NotExistingFile> onNotExistingFile,
        HandleExceptionDelegate<ConflictingFile> onConflictingFile,
        HandleExceptionDelegate<ConflictingDir> onConflictingDir) {
            // Validation runs outside the try, so an invalid path fails with whatever Arg.IsValid
            // throws rather than with FunctionFatalError.
            Arg.IsValid(path, nameof(path));
            Arg.IsValid(newPath, nameof(newPath));
            try {
                Execute(path, newPath);
                return null;
            } catch (UnauthorizedAccess exception) {
                if (onUnauthorizedAccess == null) { throw; }
                // An exception thrown by the handler itself is not caught by the later clauses of
                // this try, so it reaches the caller unchanged.
                onUnauthorizedAccess(exception);
                return null;
            } catch (NotExistingFile exception) {
                if (onNotExistingFile == null) { throw; }
                onNotExistingFile(exception);
                return null;
            } catch (ConflictingFile exception) {
                if (onConflictingFile == null) { throw; }
                onConflictingFile(exception);
                return null;
            } catch (ConflictingDir exception) {
                if (onConflictingDir == null) { throw; }
                onConflictingDir(exception);
                return null;
            } catch (OperationCanceledException) {
                LogInfo("MoveFile has been cancelled.");
                throw;
            } catch (FunctionFatalError) {
                LogError("MoveFile failed due to other function failure.");
                throw;
            } catch (Exception exception) {
                LogError("MoveFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The method-group conversion binds this instance, so the delegate keeps the injected
        /// dependencies alive.
        /// </summary>
        public MoveFileDelegate GetDelegate() {
            return DelegateExecute;
        }

        /// <summary>
        /// With Autofac's default lifetime, each resolution of MoveFileDelegate builds a new
        /// MoveFile from the CreateParentDirDelegate and the three logging delegates in the same
        /// context.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder) {
            builder.Register(context =>
            {
                var service = new MoveFile(
                context.Resolve<CreateParentDirDelegate>(),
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
