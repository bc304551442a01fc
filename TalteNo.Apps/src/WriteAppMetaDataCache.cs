/*
 * Writes an app's in-memory metadata cache, in serialized form, to the app's metadata file. The
 * public entry point is the WriteAppMetaDataCacheDelegate that GetDelegate returns and Autofac
 * registers. That entry point checks the app argument and runs Execute. It then sends
 * UnauthorizedAccess to the caller's handler, logs cancellations, and wraps other failures as
 * FunctionFatalError. Execute gets the file path, deletes any file already there, and then writes
 * the serialized cache, in that order.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Core.CSharp;
using TalteNo.Core;
using TalteNo.Core.IO;
using TalteNo.Apps.Serialization;

namespace TalteNo.Apps
{
    /// <summary>
    /// Writes the app's metadata cache. The only expected failure is UnauthorizedAccess; it goes to
    /// the handler, or propagates when no handler is given. The result is always null.
    /// </summary>
    public delegate object WriteAppMetaDataCacheDelegate(
        App app,
        HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess = null);

    /// <summary>
    /// Writes app meta data cache to file.
    /// </summary>
    [UsedImplicitly]
    public class WriteAppMetaDataCache
    {
        public GetAppMetaDataFilePathDelegate GetAppMetaDataFilePath { get; }

        public SerializeMetaDataTo1_1_0Delegate SerializeMetaDataTo1_1_0 { get; }

        public DeleteFileIfExistsDelegate DeleteFileIfExists { get; }

        public WriteTextToFileDelegate WriteTextToFile { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        public WriteAppMetaDataCache(
            GetAppMetaDataFilePathDelegate getAppMetaDataFilePath,
            SerializeMetaDataTo1_1_0Delegate serializeMetaDataTo1_1_0,
            DeleteFileIfExistsDelegate deleteFileIfExists,
            WriteTextToFileDelegate writeTextToFile,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // All dependencies are checked once here, so Execute and the log helpers call them
            // unguarded.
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

        private void Execute(App app)
        {
            // With no cached metadata the method returns before touching the file system, so an
            // existing metadata file is neither deleted nor rewritten.
            if (!app.MetaDataCache.HasValue) { return; }

            Path filePath = GetAppMetaDataFilePath(app);

            // The delete comes before the write, so if the write or the serialization fails
            // afterwards, the old file may already be gone and the path left with no metadata
            // file.
            DeleteFileIfExists(filePath, null);

            // SerializeMetaDataTo1_1_0 runs while the arguments are evaluated, so it runs after
            // the delete and before any text is written.
            WriteTextToFile(
                filePath,
                SerializeMetaDataTo1_1_0(app.MetaDataCache.Value),
                null,
                delegate(ConflictingDir exception)
                {
                    // Directory and file conflicts are treated as unexpected. The
                    // UnpredictedException thrown here meets no specific clause in
                    // DelegateExecute, so unless it is a FunctionFatalError, it is logged and
                    // wrapped.
                    throw new UnpredictedException(exception);
                },
                delegate(ConflictingFile exception)
                {
                    throw new UnpredictedException(exception);
                });
        }

        private object DelegateExecute(
            App app,
            HandleExceptionDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // This check runs outside the try, so a null app reaches the caller unwrapped and
            // unlogged.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                Execute(app);
                return null;
            }
            catch (UnauthorizedAccess exception)
            {
                // With no handler, the UnauthorizedAccess is rethrown with its stack trace. If the
                // handler throws, that exception skips the later clauses and is not logged.
                if (onUnauthorizedAccess == null) { throw; }
                onUnauthorizedAccess(exception);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown unchanged.
                LogInfo("WriteAppMetaDataCache has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Rethrowing as is keeps an error that is already fatal from being wrapped twice.
                LogError("WriteAppMetaDataCache failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Everything else, for example the UnpredictedException from a conflicting file,
                // is logged with its details and wrapped into FunctionFatalError.
                LogError("WriteAppMetaDataCache finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public WriteAppMetaDataCacheDelegate GetDelegate()
        {
            // The delegate is bound to this instance, so its dependencies stay reachable through
            // it.
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // Only the delegate is registered, so consumers resolve WriteAppMetaDataCacheDelegate
            // rather than the class.
            builder
                .Register(context => new WriteAppMetaDataCache(
                        context.Resolve<GetAppMetaDataFilePathDelegate>(),
                        context.Resolve<SerializeMetaDataTo1_1_0Delegate>(),
                        context.Resolve<DeleteFileIfExistsDelegate>(),
                        context.Resolve<WriteTextToFileDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }

        /// <summary>
        /// Each helper builds a LogMessage with its level and optional exception and passes it to
        /// Log.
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
}
