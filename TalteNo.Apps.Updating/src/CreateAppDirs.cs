/*
 * Builds a delegate that recreates a list of directories for one app version. For each path it
 * removes whatever file or directory is already there, then creates a fresh directory through the
 * injected delegates. The wrapper checks the arguments, runs the loop and maps failures onto a
 * fixed set of outcomes. Those outcomes are handing access errors to an optional handler,
 * rethrowing cancellation, rethrowing nested fatal errors, and wrapping everything else as a fatal
 * error.
 */
using System;
using Autofac;
using TalteNo.Api;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating
{
    public class CreateAppDirs
    {
        public CreateAppDirs(
            DeleteAppFileOrDirDelegate deleteAppFileOrDir,
            CreateAppDirDelegate createAppDir,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(deleteAppFileOrDir);
            Assert.IsNotNull(createAppDir);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeleteAppFileOrDir = deleteAppFileOrDir;
            CreateAppDir = createAppDir;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        public DeleteAppFileOrDirDelegate DeleteAppFileOrDir { get; }

        public CreateAppDirDelegate CreateAppDir { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Paths are handled one at a time in array order, so a failure on a later path leaves the
        /// earlier directories already created.
        /// </summary>
        private void Execute(App app, AppVersionId versionId, ImmutableArray<AppPath> dirs)
        {
            foreach (AppPath dirPath in dirs)
            {
                // Remove file or dir if it exists. The CreateAppDir function then should fail if there is a dir at the path.
                DeleteAppFileOrDir(app, dirPath, null);
                // Both error callbacks turn the reported exception into an UnpredictedException.
                // That exception leaves the loop and reaches the catch blocks in DelegateExecute.
                CreateAppDir(app, dirPath, versionId, null, e => { throw new UnpredictedException(e); },
                    e => { throw new UnpredictedException(e); });
            }
        }

        /// <summary>
        /// The arguments are checked before the try block, so an invalid argument is neither logged
        /// nor wrapped here. On success or a handled access error the result is null.
        /// </summary>
        private object DelegateExecute(App app, AppVersionId versionId, ImmutableArray<AppPath> dirs,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, "app");
            Arg.IsValid(versionId, "versionId");
            Arg.IsValid(dirs, "dirs");

            try
            {
                Execute(app, versionId, dirs);
                return null;
            }
            catch (UnauthorizedAccess e)
            {
                // With no handler the access error propagates unchanged. With a handler, the
                // handler receives it and the call returns normally, but the directories after the
                // failing one are not processed.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                onUnauthorizedAccess(e);
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("CreateAppDirs has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested function is only logged and rethrown as is,
                // so it is not wrapped a second time by the general catch below.
                LogError("CreateAppDirs failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and wrapped, so callers see only
                // the outcomes listed above.
                LogError("CreateAppDirs finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public CreateAppDirsDelegate GetDelegate()
        {
            // The method group binds to this instance, so the delegate keeps the injected
            // dependencies alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The factory builds a new instance each time the delegate type is resolved and
            // registers only its delegate, so consumers depend on CreateAppDirsDelegate rather
            // than on this class.
            builder.Register(context => new CreateAppDirs(context.Resolve<DeleteAppFileOrDirDelegate>(),
                context.Resolve<CreateAppDirDelegate>(), context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each log helper wraps the message and optional exception in a LogMessage of one severity
        /// and passes it to the injected Log delegate.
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
