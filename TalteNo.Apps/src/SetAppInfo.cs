/*
 * Applies a new AppInfo to an app's metadata and publishes the operation as a SetAppInfoDelegate
 * through an Autofac registration. Execute reads the current metadata with the injected
 * ReadAppMetaData delegate, folds the new info in with ModifyInfo and stores the result in
 * app.MetaDataCache. DelegateExecute wraps Execute with argument checks and an error policy. An
 * UnauthorizedAccess can be handed to a caller-supplied handler. Cancellation and
 * FunctionFatalError are logged and rethrown, and any other exception is logged and wrapped in
 * FunctionFatalError.
 */
using System;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    public class SetAppInfo
    {
        private void Execute(App app, AppInfo value)
        {
            // The metadata is read fresh on each call rather than taken from app.MetaDataCache,
            // and what gets cached is the value ModifyInfo returns, not the value that was read.
            AppMetaData metaData = ReadAppMetaData(app).ModifyInfo(value);
            app.MetaDataCache = metaData;
        }
        
        public ReadAppMetaDataDelegate ReadAppMetaData { get; }
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Every dependency is required, so a missing one fails at construction instead of at first
        /// use.
        /// </summary>
        public SetAppInfo(ReadAppMetaDataDelegate readAppMetaData, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(readAppMetaData);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            
            ReadAppMetaData = readAppMetaData;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The object result carries no data: it is null on success, and also when a handler is
        /// given and returns normally.
        /// </summary>
        private object DelegateExecute(App app, AppInfo value, HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, "app");
            Arg.IsValid(value, "value");
            
            try
            {
                Execute(app, value);

                return null;
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess == null)
                {
                    throw;
                }
                
                // If the handler throws, that exception leaves this method unchanged, because a
                // throw inside a catch block is not handled by the sibling catch clauses below.
                onUnauthorizedAccess(e);
                
                return null;
            }
            catch (OperationCanceledException)
            {
                LogInfo("SetAppInfo has been cancelled.");
                
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SetAppInfo failed due to other function failure.");
                
                throw;
            }
            catch (Exception e)
            {
                LogError("SetAppInfo finished with fatal error.", e);
                
                throw new FunctionFatalError(e);
            }
        }

        public SetAppInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<SetAppInfoDelegate>(context =>
            {
                return new SetAppInfo(context.Resolve<ReadAppMetaDataDelegate>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate();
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
