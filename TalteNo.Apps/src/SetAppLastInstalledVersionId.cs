/*
 * Updates the last installed version id stored in an app's info by fetching the info, changing
 * that field and saving the info again. Execute refuses to run when the app root directory is
 * absent, then uses the injected GetAppInfo and SetAppInfo delegates and maps access errors from
 * them to UnauthorizedAccessToAppRootDir. DelegateExecute checks the arguments and passes the two
 * expected failures to optional handlers. It logs and rethrows cancellation and
 * FunctionFatalError, and converts any other exception into FunctionFatalError after logging it.
 * The container registration hands out only the bound delegate.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class SetAppLastInstalledVersionId
    {
        private void Execute(App app, AppVersionId? value)
        {
            // The existence check comes before any read, so a missing directory is reported as its
            // own error instead of going through GetAppInfo.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }
            
            // Whatever exception GetAppInfo gives the handler is dropped; the new
            // UnauthorizedAccessToAppRootDir carries none of its details.
            var info = GetAppInfo(app, e =>
            {
                throw new UnauthorizedAccessToAppRootDir();
            });
            
            // Reading first keeps the other fields of the info intact. Only the last installed
            // version id is replaced, with null passed on as is.
            info = info.ModifyLastInstalledVersionId(value);

            // The same handler shape as the read makes both steps report access problems as one
            // exception type, which DelegateExecute handles in a single catch.
            SetAppInfo(app, info, e =>
            {
                throw new UnauthorizedAccessToAppRootDir();
            });
        }
        
        public DoesAppRootDirExistDelegate DoesAppRootDirExist { get; }
        public GetAppInfoDelegate GetAppInfo { get; }
        public SetAppInfoDelegate SetAppInfo { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public SetAppLastInstalledVersionId(DoesAppRootDirExistDelegate doesAppRootDirExist, GetAppInfoDelegate getAppInfo, SetAppInfoDelegate setAppInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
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

        /// <summary>
        /// On success, and whenever a supplied handler returns normally, the result is null. With
        /// no handler, the exception reaches the caller unchanged.
        /// </summary>
        private object DelegateExecute(App app, AppVersionId? value, HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
        {
            Arg.IsNotNull(app, "app");
            Arg.IsValid(value, "value");
            
            try
            {
                Execute(app, value);

                return null;
            }
            catch (AppRootDirDoesNotExist e)
            {
                if (onAppRootDirDoesNotExist == null)
                {
                    throw;
                }
                
                onAppRootDirDoesNotExist(e);
                
                return null;
            }
            catch (UnauthorizedAccessToAppRootDir e)
            {
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }
                
                onUnauthorizedAccessToAppRootDir(e);
                
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("SetAppLastInstalledVersionId has been cancelled.");
                
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SetAppLastInstalledVersionId failed due to other function failure.");
                
                throw;
            }
            catch (Exception e)
            {
                LogError("SetAppLastInstalledVersionId finished with fatal error.", e);
                
                throw new FunctionFatalError(e);
            }
        }

        public SetAppLastInstalledVersionIdDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The factory resolves all six dependencies and returns only the delegate. Under
            // Autofac's default lifetime, each resolution builds a new instance.
            builder.Register<SetAppLastInstalledVersionIdDelegate>(context =>
            {
                return new SetAppLastInstalledVersionId(context.Resolve<DoesAppRootDirExistDelegate>(), context.Resolve<GetAppInfoDelegate>(), context.Resolve<SetAppInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate();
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
