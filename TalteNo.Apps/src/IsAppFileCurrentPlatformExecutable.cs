/*
 * Tells whether a file inside an app can be executed on the current platform. Execute resolves the
 * app-relative path to a full Path through GetAppEntryFullPath and passes it to
 * IsFileCurrentPlatformExecutable. DelegateExecute wraps that call so callers may supply handlers
 * that turn UnauthorizedAccess or NotExistingAppFile into a return value instead of an exception.
 * Other exceptions are logged through Log: cancellation and FunctionFatalError are rethrown
 * unchanged, and the rest are wrapped in FunctionFatalError. RegisterInContainer builds and
 * registers the instance, and callers use only the delegate from GetDelegate.
 */
namespace TalteNo.Apps
{
    using System;
    using Autofac;
    using TalteNo.Core.CSharp;
    using TalteNo.Core.IO;

    public class IsAppFileCurrentPlatformExecutable
    {


        private bool Execute(App app, AppPath path)
        {
            Path absolutePath = this.GetAppEntryFullPath(app, path);

            // The second argument is null. The third is a callback that throws a
            // NotExistingAppFile for this app and path whenever the delegate invokes it; the
            // exception it receives is not kept as the inner exception.
            return IsFileCurrentPlatformExecutable(absolutePath,
                null,
                e =>
                {
                    throw new NotExistingAppFile(app, path, null);
                });
        }

        public GetAppEntryFullPathDelegate GetAppEntryFullPath { get; }
        public IsFileCurrentPlatformExecutableDelegate IsFileCurrentPlatformExecutable { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Each of the five delegates is checked for null before being stored.
        /// </summary>
        public IsAppFileCurrentPlatformExecutable(GetAppEntryFullPathDelegate getAppEntryFullPath, IsFileCurrentPlatformExecutableDelegate isFileCurrentPlatformExecutable, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            {
                Assert.IsNotNull(getAppEntryFullPath);
                Assert.IsNotNull(isFileCurrentPlatformExecutable);
                Assert.IsNotNull(log);
                Assert.IsNotNull(beginLogRegion);
                Assert.IsNotNull(endLogRegion);
            }
            GetAppEntryFullPath = getAppEntryFullPath;
            IsFileCurrentPlatformExecutable = isFileCurrentPlatformExecutable;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private bool DelegateExecute(App app, AppPath path, HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess, HandleExceptionAndReturnDelegate<NotExistingAppFile> onNotExistingAppFile)
        {
            // These argument checks run before the try, so their failures are neither logged nor
            // wrapped.
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(path, nameof(path));
            try
            {
                return Execute(app, path);
            }
            catch (UnauthorizedAccess e)
            {
                // Without a handler the exception propagates unchanged. With one, the handler's
                // result becomes the return value: null gives false and a boxed bool is unboxed,
                // so a handler returning true makes the method return true.
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }

                object result = onUnauthorizedAccess(e);
                // A handler result that is not a bool makes this cast throw, and because that
                // happens inside a catch block, the later catch clauses do not see it.
                return result == null ? false : (bool)result;
            }
            catch (NotExistingAppFile e)
            {
                if (onNotExistingAppFile == null)
                {
                    throw;
                }

                object result = onNotExistingAppFile(e);
                return result == null ? false : (bool)result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("IsAppFileCurrentPlatformExecutable has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("IsAppFileCurrentPlatformExecutable failed due to other function failure.");

                throw;
            }
            catch (Exception e)
            {
                LogError("IsAppFileCurrentPlatformExecutable finished with fatal error.", e);

                throw new FunctionFatalError(e);
            }
        }

        public IsAppFileCurrentPlatformExecutableDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new IsAppFileCurrentPlatformExecutable(context.Resolve<GetAppEntryFullPathDelegate>(), context.Resolve<IsFileCurrentPlatformExecutableDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
