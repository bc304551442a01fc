/*
 * Tells whether a path inside an app names a directory and returns the answer through a
 * DoesAppDirExistDelegate. Execute looks the path up with the injected GetAppEntryInfo delegate
 * and compares the entry's type with AppEntryType.Directory. DelegateExecute validates both
 * arguments and runs Execute. It lets the caller's handler answer an UnauthorizedAccess, logs and
 * rethrows cancellation and FunctionFatalError, and logs and wraps any other exception.
 * RegisterInContainer registers the delegate with Autofac.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class DoesAppDirExist
    {
        private bool Execute(App app, AppPath path)
        {
            // Null goes in the handler position, and anything this lookup throws reaches the catch
            // blocks in DelegateExecute.
            AppEntryInfo? appEntryInfo = GetAppEntryInfo(app, path, null);

            // A null result is read as no entry at that path, so the answer is false without any
            // type check.
            if (appEntryInfo == null)
            {
                return false;
            }

            // An entry that exists but is a file also yields false, because only
            // AppEntryType.Directory gives true.
            return appEntryInfo.Value.Type == AppEntryType.Directory;
        }

        public GetAppEntryInfoDelegate GetAppEntryInfo { get; private set; }

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DoesAppDirExist(GetAppEntryInfoDelegate getAppEntryInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppEntryInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppEntryInfo = getAppEntryInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private bool DelegateExecute(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            // Both checks run before the try, so an invalid app or path fails without being logged
            // or wrapped.
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(app, path);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                else
                {
                    // The handler may supply the answer: a returned value is used as the result,
                    // and a null return falls back to false.
                    var result = onUnauthorizedAccess(e);
                    if (result != null)
                    {
                        // Unboxing needs an actual bool, so any other type throws
                        // InvalidCastException; because that happens inside a catch block, the
                        // later catch clauses of this try do not see it.
                        return (bool)result;
                    }
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DoesAppDirExist has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DoesAppDirExist failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DoesAppDirExist finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public DoesAppDirExistDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new DoesAppDirExist(context.Resolve<GetAppEntryInfoDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
