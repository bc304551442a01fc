/*
 * Changes the secret stored in an app's info. It checks that the app's root dir exists, reads the
 * AppInfo, replaces its secret through ModifySecret and writes it back. The public entry point is
 * the SetAppSecretDelegate that GetDelegate returns and Autofac registers. That entry point checks
 * its arguments and runs Execute. It then sends expected failures to caller handlers, logs and
 * rethrows cancellations, and wraps anything else as FunctionFatalError. The injected delegates
 * are set once in the constructor and are the only state.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Passing null clears the secret. A missing root dir or denied access each go to their own
    /// handler; handler delegates may be null, and then the matching exception propagates to the
    /// caller. The result is always null.
    /// </summary>
    public delegate object SetAppSecretDelegate(
        App app,
        AppSecret? value,
        HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist = null,
        HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir = null);

    /// <summary>
    /// Sets app secret.
    /// </summary>
    [UsedImplicitly]
    public class SetAppSecret
    {
        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }

        public GetAppInfoDelegate GetAppInfo { get; }

        public SetAppInfoDelegate SetAppInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public SetAppSecret(
            DoesAppRootDirExistDelegate doesAppRootDirExist, 
            GetAppInfoDelegate getAppInfo, 
            SetAppInfoDelegate setAppInfo, 
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Each dependency is checked once here, so Execute and the log helpers call them
            // without further checks.
            Assert.IsNotNull(doesAppRootDirExist);
            Assert.IsNotNull(getAppInfo);
            Assert.IsNotNull(setAppInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DoesAppRootDirExist = doesAppRootDirExist;
            GetAppInfo = getAppInfo;
            SetAppInfo = setAppInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private void Execute(App app, AppSecret? value)
        {
            // Checking the root dir first means a missing app fails with AppRootDirDoesNotExist
            // before any read of its info is tried.
            if (!DoesAppRootDirExist(app, null))
            {
                throw new AppRootDirDoesNotExist();
            }

            // The inline handler turns an UnauthorizedAccess report from the read into
            // UnauthorizedAccessToAppRootDir, the type that DelegateExecute catches.
            AppInfo appInfo = GetAppInfo(
                app,
                delegate(UnauthorizedAccess e)
                {
                    throw new UnauthorizedAccessToAppRootDir();
                });

            // SetAppInfo writes back the AppInfo returned here, not the one that was read, so the
            // new secret (or null, which clears it) is stored only through this reassignment.
            appInfo = appInfo.ModifySecret(value);

            // A write denied by access rights gets the same translation as the read, so the caller
            // sees one exception type for either step.
            SetAppInfo(
                app,
                appInfo,
                delegate(UnauthorizedAccess e)
                {
                    throw new UnauthorizedAccessToAppRootDir();
                });
        }

        private object DelegateExecute(
            App app, 
            AppSecret? value,
            HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist,
            HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            // These argument checks sit outside the try, so their exceptions reach the caller
            // directly instead of being logged and wrapped as FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(value, nameof(value));

            try
            {
                Execute(app, value);
                return null;
            }
            catch (AppRootDirDoesNotExist exception)
            {
                // With no handler, throw; rethrows the original exception and keeps its stack
                // trace. An exception thrown by a handler itself leaves this catch and skips the
                // later clauses, so it is neither logged nor wrapped.
                if (onAppRootDirDoesNotExist == null) { throw; }
                onAppRootDirDoesNotExist(exception);
                return null;
            }
            catch (UnauthorizedAccessToAppRootDir exception)
            {
                if (onUnauthorizedAccessToAppRootDir == null) { throw; }
                onUnauthorizedAccessToAppRootDir(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged only at info level and is rethrown unchanged.
                LogInfo("SetAppSecret has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError is rethrown as is, so an error already wrapped by another
                // function is not wrapped a second time.
                LogError("SetAppSecret failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception, for example an IOException from SetAppInfo, is logged with
                // its details and wrapped, so callers see one fatal type.
                LogError("SetAppSecret finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public SetAppSecretDelegate GetDelegate()
        {
            // The method group conversion binds the delegate to this instance, which keeps the
            // injected dependencies alive as long as the delegate.
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // Only the delegate is registered, not the class, so consumers resolve
            // SetAppSecretDelegate, and the dependencies are resolved each time this lambda runs.
            builder
                .Register(context => new SetAppSecret(
                        context.Resolve<DoesAppRootDirExistDelegate>(),
                        context.Resolve<GetAppInfoDelegate>(),
                        context.Resolve<SetAppInfoDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Each helper packs the message, its level and an optional exception into a LogMessage for
        /// the injected Log delegate.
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
