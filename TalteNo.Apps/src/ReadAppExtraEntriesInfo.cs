/*
 * Loads the list of extra entries recorded for an app from a text file, turning a missing file or
 * undeserializable content into a result instead of an error. Execute gets the file path, reads
 * the text and deserializes it, supplying fallbacks to both calls. DelegateExecute adds argument
 * checking and the shared exception policy. GetDelegate and RegisterInContainer expose the work as
 * a ReadAppExtraEntriesInfoDelegate resolved through Autofac.
 */
using System;
using Autofac;
using TalteNo.Apps.Serialization;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Reads application extra entries info from extra entries info file inside application data directory. Function returns empty (not null) immutable array if not found.
    /// </summary>
    public class ReadAppExtraEntriesInfo
    {
        /// <summary>
        /// Gets application extra entries info file path.
        /// </summary>
        public GetAppExtraEntriesInfoFilePathDelegate GetAppExtraEntriesInfoFilePath { get; }

        /// <summary>
        /// Reads text from a file.
        /// </summary>
        public ReadTextFromFileDelegate ReadTextFromFile { get; }

        /// <summary>
        /// Deserializes extra entries info read from a file.
        /// </summary>
        public DeserializeExtraEntriesInfoDelegate DeserializeExtraEntriesInfo { get; }

        /// <summary>
        /// Logs a message.
        /// </summary>
        public LogDelegate Log { get; }

        /// <summary>
        /// Called when a log region begins.
        /// </summary>
        public BeginLogRegionDelegate BeginLogRegion { get; }

        /// <summary>
        /// Called when a log region ends.
        /// </summary>
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All six dependencies are required and asserted non-null before being stored.
        /// </summary>
        public ReadAppExtraEntriesInfo(
            GetAppExtraEntriesInfoFilePathDelegate getAppExtraEntriesInfoFilePath,
            ReadTextFromFileDelegate readTextFromFile,
            DeserializeExtraEntriesInfoDelegate deserializeExtraEntriesInfo,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppExtraEntriesInfoFilePath);
            Assert.IsNotNull(readTextFromFile);
            Assert.IsNotNull(deserializeExtraEntriesInfo);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppExtraEntriesInfoFilePath = getAppExtraEntriesInfoFilePath;
            ReadTextFromFile = readTextFromFile;
            DeserializeExtraEntriesInfo = deserializeExtraEntriesInfo;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private ImmutableArray<AppExtraEntryInfo> Execute(App app)
        {
            var path = GetAppExtraEntriesInfoFilePath(app);
            // When the file does not exist, the text "[]" is handed to the deserializer instead of
            // an exception, so a missing file takes the same deserialize path as an existing one.
            Text text = ReadTextFromFile(path, null, (NotExistingFile e) => new Text("[]"));

            // If the text cannot be deserialized, the handler returns
            // ImmutableArray<AppExtraEntryInfo>.Empty, so damaged content reads as no extra
            // entries rather than failing.
            return DeserializeExtraEntriesInfo(text, (MetaDataDeserializeFailure e) => ImmutableArray<AppExtraEntryInfo>.Empty);
        }

        /// <summary>
        /// Only unauthorized access can be handed back to the caller. The handler's object result
        /// is cast to ImmutableArray&lt;AppExtraEntryInfo&gt;, so it must return that type or null;
        /// null gives default(ImmutableArray&lt;AppExtraEntryInfo&gt;). With no handler the
        /// exception is rethrown.
        /// </summary>
        private ImmutableArray<AppExtraEntryInfo> DelegateExecute(
            App app,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // Checked before the try block, so a null app is not logged or wrapped in
            // FunctionFatalError.
            Arg.IsNotNull(app, nameof(app));

            try
            {
                return Execute(app);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess != null)
                {
                    object result = onUnauthorizedAccess(e);
                    return result != null ? (ImmutableArray<AppExtraEntryInfo>) result : default(ImmutableArray<AppExtraEntryInfo>);
                }

                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown unwrapped rather than becoming
                // a fatal error.
                LogInfo("ReadAppExtraEntriesInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // Already a FunctionFatalError from a called function, so it is logged and
                // rethrown without wrapping it again.
                LogError("ReadAppExtraEntriesInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other exception is logged with its details and wrapped in
                // FunctionFatalError.
                LogError("ReadAppExtraEntriesInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public ReadAppExtraEntriesInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory that returns this instance's delegate, so the Autofac service is
        /// ReadAppExtraEntriesInfoDelegate.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new ReadAppExtraEntriesInfo(
                context.Resolve<GetAppExtraEntriesInfoFilePathDelegate>(),
                context.Resolve<ReadTextFromFileDelegate>(),
                context.Resolve<DeserializeExtraEntriesInfoDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Level-specific helpers that wrap the message and optional exception in a LogMessage and
        /// pass it to Log.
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
