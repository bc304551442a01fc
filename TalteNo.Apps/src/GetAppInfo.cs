/*
 * Reads an app's metadata through an injected reader and returns its Info part, offered as a
 * GetAppInfoDelegate registered with Autofac. DelegateExecute is the method behind the delegate.
 * It validates the app, lets an optional handler turn UnauthorizedAccess into a returned AppInfo,
 * logs and rethrows cancellation and FunctionFatalError, and wraps any other exception in
 * FunctionFatalError.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Gets an application meta data info.
    /// </summary>
    public class GetAppInfo
    {
        /// <summary>
        /// Gets app meta data provider.
        /// </summary>
        public ReadAppMetaDataDelegate ReadAppMetaData { get; }

        /// <summary>
        /// Gets a logging function.
        /// </summary>
        public LogDelegate Log { get; }

        /// <summary>
        /// Gets an opening log region function.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion { get; }

        /// <summary>
        /// Gets an closing log region function.
        /// </summary>
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetAppInfo([NotNull] ReadAppMetaDataDelegate readAppMetaData, [NotNull] LogDelegate log, [NotNull] BeginLogRegionDelegate beginLogRegion, [NotNull] EndLogRegionDelegate endLogRegion)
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

        private AppInfo Execute(App app)
        {
            // Only the Info member of what the reader returns is handed back. Any exception from
            // the reader goes to the catches in DelegateExecute.
            return ReadAppMetaData(app).Info;
        }

        [NotNull]
        private AppInfo DelegateExecute([NotNull] App app,
            [CanBeNull] HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // Checked before the try, so a failed check is not logged or wrapped.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                AppInfo result = Execute(app);

                return result;
            }
            catch (UnauthorizedAccess ex)
            {
                if (onUnauthorizedAccess == null)
                {
                    // With no handler the exception is rethrown. If a handler throws, its
                    // exception leaves this method unwrapped, because it is thrown inside a catch.
                    throw;
                }

                object handlerResult = onUnauthorizedAccess(ex);
                // A null handler result becomes default(AppInfo); any other value is cast to
                // AppInfo.
                return handlerResult == null ? default(AppInfo) : (AppInfo) handlerResult;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info and rethrown unchanged.
                LogInfo($"{nameof(GetAppInfo)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError raised while reading metadata is logged and rethrown
                // without another wrap.
                LogError($"{nameof(GetAppInfo)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetAppInfo)} finished with fatal error.", ex);
                // Any other exception is logged with the original attached and wrapped in
                // FunctionFatalError.
                throw new FunctionFatalError(ex);
            }
        }

        /// <summary>
        /// Binds DelegateExecute to this instance, so the delegate keeps the reader and logger it
        /// was built with.
        /// </summary>
        public GetAppInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Consumers resolve GetAppInfoDelegate, and each resolve builds a new instance from the
        /// container's delegates.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context =>
            {
                var sample = new GetAppInfo(
                    context.Resolve<ReadAppMetaDataDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>());

                return sample.GetDelegate();
            });
        }

        /// <summary>
        /// The helpers differ only in the LogMessageType passed with the message to Log.
        /// </summary>
        private void LogTrace(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Trace, exception));
        }

        private void LogInfo(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Info, exception));
        }

        private void LogWarning(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Warning, exception));
        }

        private void LogError(string message, Exception? exception = null)
        {
            Log(new LogMessage(message, LogMessageType.Error, exception));
        }
    }
}
