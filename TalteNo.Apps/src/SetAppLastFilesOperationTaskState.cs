/*
 * Records a new last files-operation task state in an app's info through a read, modify and write
 * of the whole info. Execute requires the app root directory to exist, reads the info with
 * GetAppInfo, swaps in the new state with ModifyLastFilesOperationTaskState and hands the result
 * to SetAppInfo. Access failures reported by either delegate surface as
 * UnauthorizedAccessToAppRootDir. DelegateExecute validates arguments, routes the two expected
 * failures to optional caller handlers, logs and rethrows cancellation and FunctionFatalError, and
 * wraps everything else in FunctionFatalError. RegisterInContainer exposes the operation as a
 * SetAppLastFilesOperationTaskStateDelegate.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class SetAppLastFilesOperationTaskState
    {
        private void Execute(App app, AppLastFilesOperationTaskState? value)
        {
            // Nothing is read or written when the root directory is missing. The thrown
            // AppRootDirDoesNotExist goes to onAppRootDirDoesNotExist in DelegateExecute.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }
            
            // The lambda discards the exception handed to it and raises
            // UnauthorizedAccessToAppRootDir without an inner exception, which replaces the
            // lower-level access error with the app-level one.
            var info = GetAppInfo(app, e =>
            {
                throw new UnauthorizedAccessToAppRootDir();
            });
            
            // The Modify call returns the updated info, so its result must be reassigned. Every
            // other field keeps the value just read, and a null state is forwarded unchanged.
            info = info.ModifyLastFilesOperationTaskState(value);

            // The write receives the whole info, not just the changed state. With the SetAppInfo
            // class as this delegate, the handler's exception is thrown from inside its catch
            // block, so it is not wrapped there.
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

        public SetAppLastFilesOperationTaskState(DoesAppRootDirExistDelegate doesAppRootDirExist, GetAppInfoDelegate getAppInfo, SetAppInfoDelegate setAppInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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

        private object DelegateExecute(App app, AppLastFilesOperationTaskState? value, HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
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
                // This handler also receives access failures from the read and the write, since
                // both lambdas in Execute convert them to this type.
                if (onUnauthorizedAccessToAppRootDir == null)
                {
                    throw;
                }
                
                onUnauthorizedAccessToAppRootDir(e);
                
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("SetAppLastFilesOperationTaskState has been cancelled.");
                
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SetAppLastFilesOperationTaskState failed due to other function failure.");
                
                throw;
            }
            catch (Exception e)
            {
                // The original exception is logged and then passed to FunctionFatalError, so every
                // unexpected failure leaves this method as that one type.
                LogError("SetAppLastFilesOperationTaskState finished with fatal error.", e);
                
                throw new FunctionFatalError(e);
            }
        }

        public SetAppLastFilesOperationTaskStateDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<SetAppLastFilesOperationTaskStateDelegate>(context =>
            {
                return new SetAppLastFilesOperationTaskState(context.Resolve<DoesAppRootDirExistDelegate>(), context.Resolve<GetAppInfoDelegate>(), context.Resolve<SetAppInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate();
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
