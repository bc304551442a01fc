/*
 * Changes only the installed version id in an app's info by reading the whole info, replacing that
 * one field and writing it back. Execute first checks that the app root directory exists, then
 * calls the injected GetAppInfo and SetAppInfo delegates. An unauthorized-access report from
 * either delegate becomes UnauthorizedAccessToAppRootDir. DelegateExecute sends the two expected
 * failures to optional caller handlers, logs and rethrows cancellation and FunctionFatalError, and
 * logs and wraps any other exception in FunctionFatalError. GetDelegate and RegisterInContainer
 * publish the operation as a SetAppInstalledVersionIdDelegate.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class SetAppInstalledVersionId
    {
        private void Execute(App app, AppVersionId? value)
        {
            // This is checked first, so a missing root directory is reported as
            // AppRootDirDoesNotExist and neither GetAppInfo nor SetAppInfo is called.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }
            
            // The handler ignores the exception it receives and throws a new
            // UnauthorizedAccessToAppRootDir with no inner exception, so callers see only the
            // app-level error type.
            var info = GetAppInfo(app, e =>
            {
                throw new UnauthorizedAccessToAppRootDir();
            });
            
            // Only the version id changes, and the other fields keep the values just read. The
            // reassignment keeps what ModifyInstalledVersionId returns, and a null value is passed
            // through as is.
            info = info.ModifyInstalledVersionId(value);

            // When this delegate is the SetAppInfo class's delegate, the handler runs inside that
            // class's catch block. The UnauthorizedAccessToAppRootDir thrown here therefore leaves
            // it unwrapped and reaches the matching catch in DelegateExecute.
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

        public SetAppInstalledVersionId(DoesAppRootDirExistDelegate doesAppRootDirExist, GetAppInfoDelegate getAppInfo, SetAppInfoDelegate setAppInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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
        /// Both handlers are optional. A null handler lets its exception propagate, while a
        /// non-null handler absorbs it and the method returns null; if the handler itself throws,
        /// that exception escapes this method untouched.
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
                LogInfo("SetAppInstalledVersionId has been cancelled.");
                
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SetAppInstalledVersionId failed due to other function failure.");
                
                throw;
            }
            catch (Exception e)
            {
                LogError("SetAppInstalledVersionId finished with fatal error.", e);
                
                throw new FunctionFatalError(e);
            }
        }

        public SetAppInstalledVersionIdDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<SetAppInstalledVersionIdDelegate>(context =>
            {
                return new SetAppInstalledVersionId(context.Resolve<DoesAppRootDirExistDelegate>(), context.Resolve<GetAppInfoDelegate>(), context.Resolve<SetAppInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate();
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
