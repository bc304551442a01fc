/*
 * Tells whether a path inside an app names a file and returns the answer through a
 * DoesAppFileExistDelegate. Execute fetches the entry info through the injected GetAppEntryInfo
 * delegate and accepts only AppEntryType.File. DelegateExecute validates the app and the path and
 * runs Execute. An UnauthorizedAccess can be answered by the caller's handler, cancellation and
 * FunctionFatalError are logged and rethrown, and any other exception is logged and wrapped in
 * FunctionFatalError. RegisterInContainer hands the delegate to Autofac.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class DoesAppFileExist
    {
        private bool Execute(App app, AppPath path)
        {
            // The lookup gets null instead of a handler, so its exceptions travel up to
            // DelegateExecute's catch blocks.
            AppEntryInfo? appEntryInfo = GetAppEntryInfo(app, path, null);

            if (appEntryInfo == null)
            {
                // No entry info means nothing is at the path, which answers false.
                return false;
            }

            // A directory at the path gives false here, because only a file entry counts.
            return appEntryInfo.Value.Type == AppEntryType.File;
        }

        public GetAppEntryInfoDelegate GetAppEntryInfo { get; private set; }

        public LogDelegate Log { get; private set; }

        public BeginLogRegionDelegate BeginLogRegion { get; private set; }

        public EndLogRegionDelegate EndLogRegion { get; private set; }

        public DoesAppFileExist(GetAppEntryInfoDelegate getAppEntryInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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
            // Validation runs before the try, so a bad app or path is not logged or turned into
            // FunctionFatalError.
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
                    // A non-null handler result becomes the answer, and null means false.
                    var result = onUnauthorizedAccess(e);
                    if (result != null)
                    {
                        // The cast must unbox a bool; any other value throws from inside this
                        // catch block, beyond the reach of the sibling catch clauses.
                        return (bool)result;
                    }
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo("DoesAppFileExist has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DoesAppFileExist failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DoesAppFileExist finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public DoesAppFileExistDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new DoesAppFileExist(context.Resolve<GetAppEntryInfoDelegate>(),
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
