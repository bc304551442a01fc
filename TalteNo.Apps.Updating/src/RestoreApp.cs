/*
 * Restores every file of an app's target remote version, one file at a time. Execute fetches the
 * version's file paths and hands each one to RestoreAppFile with the shared context and token.
 * DelegateExecute wraps Execute with handler routing and logging, and RegisterInContainer
 * registers the resulting delegate with Autofac.
 */
using Autofac;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating.Packaging;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;
using System.Threading;

namespace TalteNo.Apps.Updating
{
    public class RestoreApp
    {
        public GetAppRemoteVersionFilePathsDelegate GetAppRemoteVersionFilePaths { get; }

        public RestoreAppFileDelegate RestoreAppFile { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public RestoreApp(
            GetAppRemoteVersionFilePathsDelegate getAppRemoteVersionFilePaths,
            RestoreAppFileDelegate restoreAppFile,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemoteVersionFilePaths);
            Assert.IsNotNull(restoreAppFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemoteVersionFilePaths = getAppRemoteVersionFilePaths;
            RestoreAppFile = restoreAppFile;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// An empty path list restores nothing. Files are restored in list order and no progress is
        /// recorded, so files restored before a failure or cancellation stay restored.
        /// </summary>
        private void Execute(UpdateAppContext context, CancellationToken cancellationToken)
        {
            ImmutableArray<AppPath> filePaths = GetAppRemoteVersionFilePaths(context.AppRemote, context.TargetVersionId, cancellationToken);

            foreach (AppPath filePath in filePaths)
            {
                // Checked before each file, so cancellation stops the loop between files. Whether
                // the current file stops early is up to RestoreAppFile, which also receives the
                // token.
                cancellationToken.ThrowIfCancellationRequested();

                RestoreAppFile(context, filePath, cancellationToken);
            }
        }

        /// <summary>
        /// Returns null both on success and after a handler has dealt with an exception, so the
        /// result carries no information; a handler's outcome shows only through its own side
        /// effects. A null handler makes the exception rethrow unchanged.
        /// </summary>
        private object DelegateExecute(UpdateAppContext context, CancellationToken cancellationToken,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<AppRemoteVersionNotFound> onAppRemoteVersionNotFound)
        {
            // Validated before the try, so an invalid context is reported directly and not wrapped
            // in FunctionFatalError.
            Arg.IsValid(context, nameof(context));

            try
            {
                Execute(context, cancellationToken);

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
            catch (AppRemoteVersionNotFound e)
            {
                if (onAppRemoteVersionNotFound == null)
                {
                    throw;
                }

                onAppRemoteVersionNotFound(e);

                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown unwrapped.
                LogInfo("RestoreApp has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("RestoreApp failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are logged and wrapped, while FunctionFatalError above is
                // rethrown as is so it is not wrapped twice.
                LogError("RestoreApp finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        public RestoreAppDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the RestoreAppDelegate produced by GetDelegate, built from dependencies
            // resolved from the container.
            builder.Register(context =>
                new RestoreApp(
                    context.Resolve<GetAppRemoteVersionFilePathsDelegate>(),
                    context.Resolve<RestoreAppFileDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each of these helpers wraps the message and optional exception in a LogMessage at a
        /// fixed level and passes it to Log.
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
