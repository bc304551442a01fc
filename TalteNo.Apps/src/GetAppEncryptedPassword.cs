/*
 * Returns an app's encrypted password, read from the EncryptedPassword member of whatever the
 * injected GetAppInfo delegate returns. Callers can reach it only through a delegate:
 * RegisterInContainer builds an instance from container-resolved delegates and registers what
 * GetDelegate returns, which points at DelegateExecute. DelegateExecute checks the app, runs
 * Execute in a try block, and turns a failure into a handler result, a logged rethrow or a
 * FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class GetAppEncryptedPassword
    {
        private AppEncryptedPassword? Execute(App app)
        {
            return GetAppInfo(app)
                .EncryptedPassword;
        }

        public GetAppInfoDelegate GetAppInfo { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppEncryptedPassword(
            GetAppInfoDelegate getAppInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppInfo = getAppInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppEncryptedPassword? DelegateExecute(App app, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess exception)
            {
                // With no handler, UnauthorizedAccess leaves unchanged, neither logged nor wrapped
                // in FunctionFatalError.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                // A null result becomes a null password; otherwise the object is cast to the
                // return type. An exception from the handler, or from that cast when the handler
                // returns another type, is thrown inside this catch block, so the clauses below
                // never see it.
                object returnValue = onUnauthorizedAccess(exception);
                if (returnValue == null)
                {
                    return null;
                }

                return (AppEncryptedPassword?) returnValue;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppEncryptedPassword has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // The error is rethrown unchanged, so one that another function already wrapped is
                // not wrapped twice. This clause must stay above the general Exception clause,
                // which would otherwise catch it first.
                LogError("GetAppEncryptedPassword failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppEncryptedPassword finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppEncryptedPasswordDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Dependencies are resolved when the delegate itself is resolved, so each needs a
            // registration by then. The service registered is the lambda's return type, the
            // delegate.
            builder.Register(context =>
            {
                var function = new GetAppEncryptedPassword(
                    context.Resolve<GetAppInfoDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return function.GetDelegate();
            });
        }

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
