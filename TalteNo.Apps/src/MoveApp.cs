/*
 * Moves an app's root directory to a new path: CreateDir is called for the target first, then
 * MoveDir is called from app.Path to that target. Execute converts failures from these two
 * injected delegates into app-level exceptions through handler lambdas. DelegateExecute, the
 * method returned by GetDelegate, routes five of those exceptions to optional caller handlers. It
 * logs and rethrows cancellation and FunctionFatalError, and it logs and wraps anything else.
 * Success and every handled failure both end in a null result.
 */
namespace TalteNo.Apps
{
    using System;
    using Autofac;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;

    /// <summary>
    /// Moves an app's root directory to a new location, turning IO failures into app-specific
    /// exceptions.
    /// </summary>
    public class MoveApp
    {


        /// <summary>
        /// Execute returns nothing, so success simply means no exception escaped, and
        /// DelegateExecute reports that as null.
        /// </summary>
        private void Execute(App app, Path appNewRootDirPath)
        {
            // The target directory is created before the move; denied access and a file in the way
            // become app-new-root-dir exceptions.
            CreateDir(appNewRootDirPath, e => { throw new UnauthorizedAccessToAppNewRootDir(e); }, e => { throw new FileIsConflictingWithAppNewRootDir(e); });
            // Only MoveDir sits inside this try, so a NotExistingDir raised by CreateDir is not
            // absorbed here and falls through to DelegateExecute's general clause. When MoveDir
            // raises it, the method returns normally and the directory that CreateDir already made
            // is left in place.
            try
            {
                // The handlers map denied access to the source root, an unpredicted IO error, and
                // a non-empty target into app-level exceptions; the second handler is passed as
                // null.
                MoveDir(app.Path, appNewRootDirPath, e => { throw new UnauthorizedAccessToAppRootDir(null); }, null, e => { throw new UnpredictedException(e); }, e => { throw new AppNewRootDirIsNotEmpty(null); });
            }
            catch (NotExistingDir)
            {
                // That's ok then.
            }
        }

        /// <summary>
        /// The target is created through this delegate, which is given one handler for denied
        /// access and one for a conflicting file.
        /// </summary>
        public CreateDirDelegate CreateDir { get; }

        public MoveDirDelegate MoveDir { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public MoveApp(CreateDirDelegate createDir, MoveDirDelegate moveDir, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            {
                // Every dependency is checked here once, so Execute and the logging helpers can
                // call them without null checks.
                Assert.IsNotNull(createDir);
                Assert.IsNotNull(moveDir);
                Assert.IsNotNull(log);
                Assert.IsNotNull(beginLogRegion);
                Assert.IsNotNull(endLogRegion);
            }
            CreateDir = createDir;
            MoveDir = moveDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Returns null in every success or handled case; a handled exception ends the call without
        /// retrying or undoing the move.
        /// </summary>
        private object DelegateExecute(App app, Path appNewRootDirPath, HandleExceptionDelegate<AppNewRootDirIsNotEmpty> onAppNewRootDirIsNotEmpty, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir, HandleExceptionDelegate<UnauthorizedAccessToAppNewRootDir> onUnauthorizedAccessToAppNewRootDir, HandleExceptionDelegate<FileIsConflictingWithAppNewRootDir> onFileIsConflictingWithAppNewRootDir, HandleExceptionDelegate<OutOfAppNewRootDirFreeSpace> onOutOfAppNewRootDirFreeSpace)
        {
            // Both arguments are checked before the try, so invalid input is reported by Arg and
            // is never logged or wrapped.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appNewRootDirPath, nameof(appNewRootDirPath));
            // Errors without a handler are rethrown; unknown exceptions are logged and wrapped in
            // FunctionFatalError.
            try
            {
                Execute(app, appNewRootDirPath);

                return null;
            }
            catch (AppNewRootDirIsNotEmpty e)
            {
                // Every handler clause follows one pattern. Without a handler, the exception is
                // rethrown unchanged. With one, the handler runs and the call returns null as if
                // it had succeeded.
                if (onAppNewRootDirIsNotEmpty == null)
                {
                    throw;
                }

                // If a handler throws, the exception leaves the method directly, because it is
                // raised inside a catch block and skips the logging clauses below.
                onAppNewRootDirIsNotEmpty(e);

                return null;
            }
            catch (UnauthorizedAccessToAppRootDir e)
            {
                // Execute builds this exception with a null argument in the MoveDir handler, so
                // the exception this handler receives wraps no IO exception.
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }

                onUnauthorizedAccessToAppRootDir(e);

                return null;
            }
            catch (UnauthorizedAccessToAppNewRootDir e)
            {
                // This exception comes from CreateDir's first handler, which passes the original
                // IO exception into it.
                if (onUnauthorizedAccessToAppNewRootDir == null)
                {
                    throw;
                }

                onUnauthorizedAccessToAppNewRootDir(e);

                return null;
            }
            catch (FileIsConflictingWithAppNewRootDir e)
            {
                if (onFileIsConflictingWithAppNewRootDir == null)
                {
                    throw;
                }

                onFileIsConflictingWithAppNewRootDir(e);

                return null;
            }
            catch (OutOfAppNewRootDirFreeSpace e)
            {
                // None of Execute's own handler lambdas raises this type, so it reaches this
                // clause only when it is thrown from within CreateDir or MoveDir.
                if (onOutOfAppNewRootDirFreeSpace == null)
                {
                    throw;
                }

                onOutOfAppNewRootDirFreeSpace(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("MoveApp has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // This clause sits before the general clause, so an error already wrapped by a
                // callee is rethrown as it is rather than being wrapped again.
                LogError("MoveApp failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                // An UnpredictedException from the MoveDir handler ends up here too, unless it
                // derives from a type caught earlier, and it is logged and wrapped like any other
                // unmatched exception.
                LogError("MoveApp finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        public MoveAppDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Each resolve of MoveAppDelegate builds a fresh MoveApp and exposes only its delegate.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // Needs CreateDirDelegate and MoveDirDelegate to be registered already.
            builder.Register(context => new MoveApp(context.Resolve<CreateDirDelegate>(), context.Resolve<MoveDirDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each helper packs the message and the optional exception into a LogMessage with a fixed
        /// level and passes it to the Log delegate.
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
