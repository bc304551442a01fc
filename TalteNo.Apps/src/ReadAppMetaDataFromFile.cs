/*
 * Reads one file as text and deserializes it into AppMetaData, letting the caller turn each of
 * four expected failures into a return value. Execute makes the two calls with no handling of its
 * own. DelegateExecute checks the path and routes UnauthorizedAccess, NotExistingFile,
 * MetaDataDeserializeFailure and UnsupportedMetaDataFormatVersion to optional handlers. It then
 * applies the shared policy to cancellation, FunctionFatalError and other exceptions.
 * ReadAppMetaData uses these handlers to choose between a null result and its default metadata.
 */
using System;
using System.IO;
using Autofac;
using TalteNo.Apps.Serialization;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps
{
    /// <summary>
    /// Reads application meta data from file.
    /// </summary>
    public class ReadAppMetaDataFromFile
    {
        /// <summary>
        /// Reads text from file.
        /// </summary>
        public ReadTextFromFileDelegate ReadTextFromFile { get; }

        /// <summary>
        /// Deserializes meta data.
        /// </summary>
        public DeserializeMetaDataDelegate DeserializeMetaData { get; }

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
        /// All five dependencies are required and asserted non-null before being stored.
        /// </summary>
        public ReadAppMetaDataFromFile(
            ReadTextFromFileDelegate readTextFromFile,
            DeserializeMetaDataDelegate deserializeMetaData,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(readTextFromFile);
            Assert.IsNotNull(deserializeMetaData);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ReadTextFromFile = readTextFromFile;
            DeserializeMetaData = deserializeMetaData;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Neither call gets handlers here, so any exception from reading or deserializing reaches
        /// DelegateExecute, which decides whether it becomes a return value.
        /// </summary>
        private AppMetaData? Execute(TalteNo.Core.IO.Path path)
        {
            Text text = ReadTextFromFile(path);
            return DeserializeMetaData(text);
        }

        /// <summary>
        /// Each handler is optional, and a non-null handler's object result becomes the return
        /// value: null returns null, and anything else is cast to AppMetaData?, so it must be an
        /// AppMetaData or null. For example, ReadAppMetaData passes a NotExistingFile handler
        /// returning null, so a missing file returns null here. Its deserialize handler returns the
        /// default, so bad content returns that default. With no handler the exception is rethrown
        /// unchanged.
        /// </summary>
        private AppMetaData? DelegateExecute(
            TalteNo.Core.IO.Path path,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess,
            HandleExceptionAndReturnDelegate<NotExistingFile> onNotExistingFile,
            HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure,
            HandleExceptionAndReturnDelegate<UnsupportedMetaDataFormatVersion> onUnsupportedMetaDataFormatVersion)
        {
            // Validated before the try block, so an invalid path is not logged or wrapped in
            // FunctionFatalError.
            Arg.IsValid(path, nameof(path));

            try
            {
                return Execute(path);
            }
            catch (UnauthorizedAccess e)
            {
                if (onUnauthorizedAccess != null)
                {
                    object result = onUnauthorizedAccess(e);
                    return result != null ? (AppMetaData?) result : null;
                }

                throw;
            }
            catch (NotExistingFile e)
            {
                if (onNotExistingFile != null)
                {
                    object result = onNotExistingFile(e);
                    return result != null ? (AppMetaData?) result : null;
                }

                throw;
            }
            catch (MetaDataDeserializeFailure e)
            {
                if (onMetaDataDeserializeFailure != null)
                {
                    object result = onMetaDataDeserializeFailure(e);
                    return result != null ? (AppMetaData?) result : null;
                }

                throw;
            }
            catch (UnsupportedMetaDataFormatVersion e)
            {
                if (onUnsupportedMetaDataFormatVersion != null)
                {
                    object result = onUnsupportedMetaDataFormatVersion(e);
                    return result != null ? (AppMetaData?) result : null;
                }

                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown unwrapped.
                LogInfo("ReadAppMetaDataFromFile has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a called function is logged and rethrown without
                // wrapping it again.
                LogError("ReadAppMetaDataFromFile failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any exception not matched above, including one of an unlisted type from
                // DeserializeMetaData, is logged with its details and wrapped in
                // FunctionFatalError.
                LogError("ReadAppMetaDataFromFile finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public ReadAppMetaDataFromFileDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory whose return type, ReadAppMetaDataFromFileDelegate, is the service
        /// that ReadAppMetaData resolves in its own registration.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new ReadAppMetaDataFromFile(
                context.Resolve<ReadTextFromFileDelegate>(),
                context.Resolve<DeserializeMetaDataDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Helpers that wrap the message and optional exception in a LogMessage with a fixed level
        /// and pass it to Log.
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
