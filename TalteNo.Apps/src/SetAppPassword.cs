/*
 * Stores a new app password in encrypted form. EncryptAppPassword encrypts it with the app secret,
 * and that value replaces the encrypted password in the app info from GetAppInfo. SetAppInfo then
 * saves the result. Only the encrypted value goes into the app info, so the same secret is needed
 * later by DecryptAppEncryptedPassword to get the password back. DelegateExecute checks the
 * arguments, passes UnauthorizedAccess to the handler and wraps other failures in
 * FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Stores the password; the app secret is needed to store it.
    /// </summary>
    public delegate object SetAppPasswordDelegate(App app, AppPassword appPassword, AppSecret appSecret, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);

    /// <summary>
    /// Encrypts the password with the app secret and stores it in the app info; like
    /// SetAppStartInfo it changes only the metadata cache on the app.
    /// </summary>
    public class SetAppPassword
    {
        public EncryptAppPasswordDelegate EncryptAppPassword { get; }

        public GetAppInfoDelegate GetAppInfo { get; }

        public SetAppInfoDelegate SetAppInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public SetAppPassword(
            EncryptAppPasswordDelegate encryptAppPassword,
            GetAppInfoDelegate getAppInfo,
            SetAppInfoDelegate setAppInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(encryptAppPassword);
            Assert.IsNotNull(getAppInfo);
            Assert.IsNotNull(setAppInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            EncryptAppPassword = encryptAppPassword;
            GetAppInfo = getAppInfo;
            SetAppInfo = setAppInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// GetAppInfo runs before the encryption. If either throws, SetAppInfo is not reached.
        /// </summary>
        private void Execute(App app, AppPassword appPassword, AppSecret appSecret)
        {
            AppInfo appInfo = GetAppInfo(app)
                .ModifyEncryptedPassword(EncryptAppPassword(appPassword, appSecret));

            // The info handed back differs from what was read only in its encrypted password.
            SetAppInfo(app, appInfo, null);
        }

        /// <summary>
        /// Returns null on every path that does not throw.
        /// </summary>
        private object DelegateExecute(
            App app,
            AppPassword appPassword,
            AppSecret appSecret,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // These checks sit outside the try, so argument errors are not logged or wrapped.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(appPassword, nameof(appPassword));
            Arg.IsValid(appSecret, nameof(appSecret));

            try
            {
                Execute(app, appPassword, appSecret);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                // The delegate gives this parameter no default, but null is still accepted and
                // means the access error is rethrown.
                if (onUnauthorizedAccess == null) { throw; }
                // If the handler throws, that exception leaves this method unchanged, since
                // sibling catch clauses do not catch it.
                onUnauthorizedAccess(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown; a nested FunctionFatalError is rethrown
                // without a second wrap.
                LogInfo("SetAppPassword has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SetAppPassword failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("SetAppPassword finished with fatal error.", exception);
                // Any other failure, including one from the encryption, is logged and wrapped.
                throw new FunctionFatalError(exception);
            }
        }

        public SetAppPasswordDelegate GetDelegate()
        {
            // The delegate holds this instance and so all injected dependencies.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registered as SetAppPasswordDelegate, built from a new instance per resolution.
            builder.Register(context => new SetAppPassword(
                    context.Resolve<EncryptAppPasswordDelegate>(),
                    context.Resolve<GetAppInfoDelegate>(),
                    context.Resolve<SetAppInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// The helpers differ only in the level set on the LogMessage sent to Log.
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
