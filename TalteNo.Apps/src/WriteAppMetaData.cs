/*
 * Writes an app's metadata to its file and stores it as the app's cached metadata, exposed only
 * through a WriteAppMetaDataDelegate. RegisterInContainer resolves seven injected delegates from
 * Autofac, builds an instance and registers its bound DelegateExecute method. DelegateExecute
 * validates the arguments, logs, runs Execute inside a log region and turns failures into
 * outcomes. UnauthorizedAccess goes to an optional handler, cancellation and FunctionFatalError
 * are rethrown, and any other exception is wrapped in FunctionFatalError. Execute deletes the
 * existing file before writing the serialized text.
 */
using System;
using Autofac;
using Newtonsoft.Json;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Apps.Serialization;

namespace TalteNo.Apps
{
    public class WriteAppMetaData
    {
        public GetAppMetaDataFilePathDelegate GetAppMetaDataFilePath { get; private set; }
        public SerializeMetaDataTo1_1_0Delegate SerializeMetaDataTo1_1_0 { get; private set; }
        public DeleteFileIfExistsDelegate DeleteFileIfExists { get; private set; }
        public WriteTextToFileDelegate WriteTextToFile { get; private set; }
        public LogDelegate Log { get; private set; }
        public BeginLogRegionDelegate BeginLogRegion { get; private set; }
        public EndLogRegionDelegate EndLogRegion { get; private set; }

        /// <summary>
        /// Each dependency is asserted non-null before any assignment, so a constructed instance
        /// never holds a null delegate.
        /// </summary>
        public WriteAppMetaData(GetAppMetaDataFilePathDelegate getAppMetaDataFilePath, SerializeMetaDataTo1_1_0Delegate serializeMetaDataTo1_1_0, DeleteFileIfExistsDelegate deleteFileIfExists, WriteTextToFileDelegate writeTextToFile, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppMetaDataFilePath);
            Assert.IsNotNull(serializeMetaDataTo1_1_0);
            Assert.IsNotNull(deleteFileIfExists);
            Assert.IsNotNull(writeTextToFile);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppMetaDataFilePath = getAppMetaDataFilePath;
            SerializeMetaDataTo1_1_0 = serializeMetaDataTo1_1_0;
            DeleteFileIfExists = deleteFileIfExists;
            WriteTextToFile = writeTextToFile;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private void Execute(App app, AppMetaData value)
        {
            Core.IO.Path path = GetAppMetaDataFilePath(app);
            // The old file is removed first, so the write that follows starts with no file at that
            // path.
            DeleteFileIfExists(path, null);
            // Both error callbacks rethrow as UnpredictedException, so a write failure leaves
            // Execute and reaches the catch blocks in DelegateExecute.
            WriteTextToFile(path, SerializeMetaDataTo1_1_0(value), null, e => { throw new UnpredictedException(e); },
                e => { throw new UnpredictedException(e); });
            // The cache is updated only after the write returns, so a failed write keeps the
            // previous cached value.
            app.MetaDataCache = value;
        }

        private object DelegateExecute(App app, AppMetaData value,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            Arg.IsNotNull(app, nameof(app));
            Arg.IsValid(value, nameof(value));

            LogInfo("Executing WriteAppMetaData...");
            LogTrace("app = " + app);
            LogTrace("value = " + value);
            try
            {
                // Every catch branch calls EndLogRegion before logging its outcome, so the region
                // opened here is closed on each path out of the try.
                BeginLogRegion(false);
                Execute(app, value);
                EndLogRegion(false);
                LogInfo("WriteAppMetaData finished: success.");
                return null;
            }
            catch (UnauthorizedAccess ex)
            {
                EndLogRegion(false);
                LogInfo("WriteAppMetaData finished: UnauthorizedAccess.");

                // With no handler the UnauthorizedAccess propagates unchanged. With a handler it
                // is reported there, and the call returns null like a success.
                if (onUnauthorizedAccess == null)
                    throw;

                onUnauthorizedAccess(ex);
                return null;
            }
            catch (OperationCanceledException)
            {
                EndLogRegion(false);
                LogInfo("WriteAppMetaData has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                EndLogRegion(false);
                LogError("WriteAppMetaData failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                EndLogRegion(false);
                LogError("WriteAppMetaData finished with fatal error.", ex);
                // Exceptions not caught above are wrapped, so callers see FunctionFatalError or
                // one of the specific types caught earlier.
                throw new FunctionFatalError(ex);
            }
        }

        public WriteAppMetaDataDelegate GetDelegate()
        {
            // The method group conversion binds this instance, so the delegate keeps the injected
            // dependencies alive.
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Autofac's default lifetime runs this factory on each resolve, building a fresh
            // instance and delegate every time.
            builder.Register(context =>
            {
                var writeAppMetaData = new WriteAppMetaData(
                    context.Resolve<GetAppMetaDataFilePathDelegate>(),
                    context.Resolve<SerializeMetaDataTo1_1_0Delegate>(),
                    context.Resolve<DeleteFileIfExistsDelegate>(),
                    context.Resolve<WriteTextToFileDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>()
                );

                return writeAppMetaData.GetDelegate();
            });
        }

        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage at its own level
        /// and passes it to the injected Log.
        /// </summary>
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

    /// <summary>
    /// Returns object. Every path in DelegateExecute that returns gives null.
    /// </summary>
    public delegate object WriteAppMetaDataDelegate(App app, AppMetaData value,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess);
}
