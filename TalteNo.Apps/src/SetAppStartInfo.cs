/*
 * Updates only the start info inside an app's stored AppInfo. It reads the whole AppInfo, replaces
 * its start info through ModifyStartInfo, and writes the result back through SetAppInfo. Callers
 * use the delegate returned by GetDelegate. Its DelegateExecute validates the arguments and runs
 * Execute, then sends UnauthorizedAccess to the caller's handler. Cancellation is logged and
 * rethrown, and any other exception is logged and wrapped in FunctionFatalError. The read must
 * come before the write, because the value written is built from the value just read.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Passing null clears the stored start info. The only expected failure here is
    /// UnauthorizedAccess. With a null handler that exception propagates.
    /// </summary>
    public delegate object SetAppStartInfoDelegate(
        App app,
        AppStartInfo? value,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);

    /// <summary>
    /// Sets app start info.
    /// </summary>
    [UsedImplicitly]
    public class SetAppStartInfo
    {
        /// <summary>
        /// Read half of the update; Execute calls it once, before SetAppInfo.
        /// </summary>
        public GetAppInfoDelegate GetAppInfo { get; }

        public SetAppInfoDelegate SetAppInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public SetAppStartInfo(
            GetAppInfoDelegate getAppInfo,
            SetAppInfoDelegate setAppInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Each collaborator is checked here once at construction, not on every call.
            Assert.IsNotNull(getAppInfo);
            Assert.IsNotNull(setAppInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppInfo = getAppInfo;
            SetAppInfo = setAppInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Unlike SetAppSecret, there is no root dir check here. Null handlers are passed, so an
        /// UnauthorizedAccess from either the read or the write reaches DelegateExecute as it is.
        /// </summary>
        private void Execute(App app, AppStartInfo? value)
        {
            // The new AppInfo is derived from the one just read, and a null value is handed to
            // ModifyStartInfo as it is.
            AppInfo appInfo = GetAppInfo(
                    app,
                    null
                ).ModifyStartInfo(value);

            // The whole AppInfo is written back, and only when the read above returned without
            // throwing.
            SetAppInfo(
                app,
                appInfo,
                null);
        }

        /// <summary>
        /// Expected failures go to the handler and return null. Cancellation is rethrown, and other
        /// errors become FunctionFatalError after logging.
        /// </summary>
        private object DelegateExecute(
            App app, 
            AppStartInfo? value,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // These checks sit outside the try, so an invalid argument is neither given to the
            // handler nor logged and wrapped in FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(value, nameof(value));

            try
            {
                Execute(app, value);
                // Success always returns null; the object return type carries no value here.
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                // With a handler, the exception is consumed and the call returns null just as on
                // success, so the handler is the caller's only sign of the failure.
                if (onUnauthorizedAccess == null) { throw; }
                onUnauthorizedAccess(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Logged at Info level and rethrown unchanged, so the cancellation still reaches
                // the caller.
                LogInfo("SetAppStartInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError coming from a collaborator is passed on as it is, which
                // avoids wrapping it a second time.
                LogError("SetAppStartInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any remaining exception is logged with its details and wrapped. Callers
                // therefore see only the handled type, cancellation or FunctionFatalError.
                LogError("SetAppStartInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public SetAppStartInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // Only the delegate is registered. By Autofac's default lifetime, the lambda runs
            // again on each resolve.
            builder
                .Register(context => new SetAppStartInfo(
                        context.Resolve<GetAppInfoDelegate>(),
                        context.Resolve<SetAppInfoDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>())
                    .GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message in a LogMessage with a fixed level and hands it to the
        /// injected Log.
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
