/*
 * Grants executable rights to one app file and exposes that as a delegate registered in an Autofac
 * container. It first resolves the app-relative path to a full path, then passes that to a
 * file-level delegate. DelegateExecute is the entry point: it checks the arguments, runs Execute,
 * and either sends the two expected failures to caller handlers or rethrows them. Cancellation and
 * other function failures are logged and rethrown, and any other exception is logged and wrapped
 * in FunctionFatalError. Every path that completes normally returns null.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// The delegate that describes the function AddAppFileExecutableRightsIfRequired. It grants
    /// executable rights to one app file when needed; a missing file goes to the not-existing
    /// handler.
    /// </summary>
    public delegate object AddAppFileExecutableRightsIfRequiredDelegate(
        App app,
        AppPath path,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null,
        HandleExceptionDelegate<NotExistingAppFile> onNotExistingAppFile = null);

    /// <summary>
    /// Represents a function that adds executable rights to an app file if required.
    /// </summary>
    public class AddAppFileExecutableRightsIfRequired
    {
        public AddFileExecutableRightsIfRequiredDelegate AddFileExecutableRightsIfRequired { get; }

        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public AddAppFileExecutableRightsIfRequired(
            AddFileExecutableRightsIfRequiredDelegate addFileExecutableRightsIfRequired,
            GetAppEntryFullPathDelegate getAppEntryFullPath,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(addFileExecutableRightsIfRequired);
            Assert.IsNotNull(getAppEntryFullPath);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            AddFileExecutableRightsIfRequired = addFileExecutableRightsIfRequired;
            GetAppEntryFullPath = getAppEntryFullPath;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private void Execute(
            App app,
            AppPath path)
        {
            // The file-level delegate works on a full Path, so the app-relative AppPath is
            // resolved here first.
            Path fullPath = GetAppEntryFullPath(app, path);

            // Only the missing-file case gets a handler, which rethrows it as NotExistingAppFile
            // carrying the app, the app-relative path and the original exception, so callers learn
            // which app entry was missing.
            AddFileExecutableRightsIfRequired(fullPath,
                onNotExistingFile: e =>
                {
                    throw new NotExistingAppFile(app, path, e);
                });
        }

        private object DelegateExecute(
            App app,
            AppPath path,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionDelegate<NotExistingAppFile> onNotExistingAppFile)
        {
            // These checks sit outside the try block, so a failed check is neither logged nor
            // wrapped in FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));

            try
            {
                Execute(
                    app,
                    path);

                return null;
            }
            catch (UnauthorizedAccess unauthorizedAccessException)
            {
                // With no handler the exception is rethrown unchanged. With a handler, the handler
                // takes the exception and the call returns null as if it had succeeded. An
                // exception thrown by the handler itself leaves this method directly, because
                // sibling catch clauses do not catch it.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                onUnauthorizedAccess(unauthorizedAccessException);
                return null;
            }
            catch (NotExistingAppFile notExistingAppFileException)
            {
                if (onNotExistingAppFile == null)
                {
                    throw;
                }

                onNotExistingAppFile(notExistingAppFileException);
                return null;
            }
            // IMPORTANT: Keep below catch clauses.
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level rather than as an error, and is rethrown
                // unchanged so callers can still tell it apart.
                LogInfo("AddAppFileExecutableRightsIfRequired has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a deeper function is rethrown as is, so it is not
                // wrapped a second time.
                LogError("AddAppFileExecutableRightsIfRequired failed due to other function failure.");
                throw;
            }
            catch (Exception e)
            {
                // Callers then only have FunctionFatalError to handle besides the types caught
                // above.
                LogError("AddAppFileExecutableRightsIfRequired finished with fatal error.", e);
                throw new FunctionFatalError(e);
            }
        }

        public AddAppFileExecutableRightsIfRequiredDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Only the delegate is registered, so consumers depend on
            // AddAppFileExecutableRightsIfRequiredDelegate rather than on this class.
            builder.Register(context =>
                new AddAppFileExecutableRightsIfRequired(
                    context.Resolve<AddFileExecutableRightsIfRequiredDelegate>(),
                    context.Resolve<GetAppEntryFullPathDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }
        /// <summary>
        /// Each log helper wraps a message and an optional exception in a LogMessage at a fixed
        /// level and sends it through Log.
        /// </summary>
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
