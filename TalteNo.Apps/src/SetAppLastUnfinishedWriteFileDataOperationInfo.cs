/*
 * Replaces the record of the last unfinished write-file-data operation in an app's info, leaving
 * the rest of the info as read. Execute verifies that the app root directory exists, loads the
 * info through GetAppInfo, applies ModifyLastUnfinishedWriteFileDataOperationInfo and stores the
 * result with SetAppInfo. Access problems from the load or the store are raised as
 * UnauthorizedAccessToAppRootDir. DelegateExecute adds argument checks, optional handlers for the
 * two expected failures, logging and rethrow for cancellation and FunctionFatalError, and wrapping
 * of all other exceptions in FunctionFatalError. GetDelegate and RegisterInContainer offer this as
 * a SetAppLastUnfinishedWriteFileDataOperationInfoDelegate.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class SetAppLastUnfinishedWriteFileDataOperationInfo
    {
        private void Execute(App app, AppLastUnfinishedWriteFileDataOperationInfo? value)
        {
            // A missing root directory stops the operation before any delegate is called, and the
            // caller sees AppRootDirDoesNotExist.
            if (!DoesAppRootDirExist(app))
            {
                throw new AppRootDirDoesNotExist();
            }
            
            // The handler replaces the access error it is given with
            // UnauthorizedAccessToAppRootDir, attaching no inner exception.
            var info = GetAppInfo(app, e =>
            {
                throw new UnauthorizedAccessToAppRootDir();
            });
            
            // The call's return value is kept, so the write below sends the modified info. A null
            // value is forwarded to the Modify call unchanged.
            info = info.ModifyLastUnfinishedWriteFileDataOperationInfo(value);

            // The full info is written back. When the SetAppInfo class supplies this delegate,
            // this handler runs in its catch block, so the thrown exception leaves it without
            // being wrapped in FunctionFatalError.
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

        public SetAppLastUnfinishedWriteFileDataOperationInfo(DoesAppRootDirExistDelegate doesAppRootDirExist, GetAppInfoDelegate getAppInfo, SetAppInfoDelegate setAppInfo, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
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
        /// Each handler is optional and receives only its own exception type. With a null handler
        /// the exception propagates, and with a handler present the method returns null once the
        /// handler finishes.
        /// </summary>
        private object DelegateExecute(App app, AppLastUnfinishedWriteFileDataOperationInfo? value, HandleExceptionDelegate<AppRootDirDoesNotExist> onAppRootDirDoesNotExist, HandleExceptionDelegate<UnauthorizedAccessToAppRootDir> onUnauthorizedAccessToAppRootDir)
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
                LogInfo("SetAppLastUnfinishedWriteFileDataOperationInfo has been cancelled.");
                
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a called function is rethrown as is rather than
                // wrapped a second time, and is logged without attaching the exception.
                LogError("SetAppLastUnfinishedWriteFileDataOperationInfo failed due to other function failure.");
                
                throw;
            }
            catch (Exception e)
            {
                LogError("SetAppLastUnfinishedWriteFileDataOperationInfo finished with fatal error.", e);
                
                throw new FunctionFatalError(e);
            }
        }

        public SetAppLastUnfinishedWriteFileDataOperationInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<SetAppLastUnfinishedWriteFileDataOperationInfoDelegate>(context =>
            {
                return new SetAppLastUnfinishedWriteFileDataOperationInfo(context.Resolve<DoesAppRootDirExistDelegate>(), context.Resolve<GetAppInfoDelegate>(), context.Resolve<SetAppInfoDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate();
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
