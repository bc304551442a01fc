/*
 * Grants executable rights to every file of an app and exposes that through Autofac as a delegate.
 * It gets the app's file paths and calls the single-file delegate for each one in order. A missing
 * file is treated as an unexpected state: the per-file handler throws UnpredictedException, which
 * ends the loop. Unauthorized access is not handled per file, so the first one stops the run and
 * goes to the caller's handler if one is given. The outer error handling mirrors the single-file
 * function.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Represents a function that adds executable rights to all app files where required.
    /// </summary>
    public class AddExecutableRightsToAppFiles
    {
        public AddAppFileExecutableRightsIfRequiredDelegate AddAppFileExecutableRightsIfRequired { get; }

        public GetAppFilePathsDelegate GetAppFilePaths { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public AddExecutableRightsToAppFiles(
            AddAppFileExecutableRightsIfRequiredDelegate addAppFileExecutableRightsIfRequired,
            GetAppFilePathsDelegate getAppFilePaths,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(addAppFileExecutableRightsIfRequired);
            Assert.IsNotNull(getAppFilePaths);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            AddAppFileExecutableRightsIfRequired = addAppFileExecutableRightsIfRequired;
            GetAppFilePaths = getAppFilePaths;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private void Execute(App app)
        {
            // An empty list skips the loop, and the call returns null without touching any file.
            ImmutableArray<AppPath> filePaths = GetAppFilePaths(app);

            foreach (AppPath path in filePaths)
            {
                // No unauthorized-access handler is passed, so the single-file delegate rethrows
                // UnauthorizedAccess. That ends the loop and reaches the catch clause below,
                // leaving the remaining files unprocessed.
                AddAppFileExecutableRightsIfRequired(
                    app,
                    path,
                    // Checking strictly to prevent unpredicted writes
                    onNotExistingAppFile: e =>
                    {
                        // This is thrown inside the single-file delegate's catch clause, so it
                        // leaves that delegate unwrapped and stops the loop at the first missing
                        // file.
                        throw new UnpredictedException(e);
                    });
            }
        }

        private object DelegateExecute(
            App app,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // This check sits outside the try block, so a null app is neither logged nor wrapped.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                Execute(
                    app);

                return null;
            }
            catch (UnauthorizedAccess unauthorizedAccessException)
            {
                // The caller's handler runs at most once per call, for the first file that failed.
                // The call then returns null even though later files were skipped.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(unauthorizedAccessException);
                return null;
            }
            // IMPORTANT: Keep below catch clauses.
            catch (OperationCanceledException)
            {
                LogInfo("AddExecutableRightsToAppFiles has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("AddExecutableRightsToAppFiles failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception, including an UnpredictedException from a missing file
                // unless its type is caught above, is logged and wrapped in FunctionFatalError.
                LogError("AddExecutableRightsToAppFiles finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public AddExecutableRightsToAppFilesDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // This resolves AddAppFileExecutableRightsIfRequiredDelegate, so a registration of
            // that delegate type must be in the same container.
            builder.Register(context =>
                new AddExecutableRightsToAppFiles(
                    context.Resolve<AddAppFileExecutableRightsIfRequiredDelegate>(),
                    context.Resolve<GetAppFilePathsDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        private void LogTrace(
                   string message,
                   Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(
            string message,
            Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(
            string message,
            Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(
            string message,
            Exception exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
