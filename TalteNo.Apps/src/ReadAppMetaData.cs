/*
 * Returns an app's metadata, reading it from disk once and caching it on the App object. On a
 * cache miss, Execute reads the main metadata file. If that file does not exist and the app has no
 * metadata file name override, it tries the deprecated file paths in order. If nothing yields
 * data, it falls back to the default metadata; whatever is chosen is stored in app.MetaDataCache
 * and returned. DelegateExecute wraps Execute with argument checking, an optional
 * unauthorized-access handler and the shared logging and FunctionFatalError policy.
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
    /// Reads application meta data file.
    /// </summary>
    public class ReadAppMetaData
    {
        /// <summary>
        /// Gets application meta data file path.
        /// </summary>
        public GetAppMetaDataFilePathDelegate GetAppMetaDataFilePath { get; }

        /// <summary>
        /// Reads application meta data from file.
        /// </summary>
        public ReadAppMetaDataFromFileDelegate ReadAppMetaDataFromFile { get; }

        /// <summary>
        /// Gets the default application meta data.
        /// </summary>
        public GetDefaultAppMetaDataDelegate GetDefaultAppMetaData { get; }

        /// <summary>
        /// Gets application deprecated meta data file paths.
        /// </summary>
        public GetAppMetaDataDeprecatedFilePathsDelegate GetAppMetaDataDeprecatedFilePaths { get; }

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
        /// Parameters come in a different order from the properties above; RegisterInContainer
        /// resolves them in this constructor order.
        /// </summary>
        public ReadAppMetaData(
            ReadAppMetaDataFromFileDelegate readAppMetaDataFromFile,
            GetAppMetaDataFilePathDelegate getAppMetaDataFilePath,
            GetAppMetaDataDeprecatedFilePathsDelegate getAppMetaDataDeprecatedFilePaths,
            GetDefaultAppMetaDataDelegate getDefaultAppMetaData,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(readAppMetaDataFromFile);
            Assert.IsNotNull(getAppMetaDataFilePath);
            Assert.IsNotNull(getAppMetaDataDeprecatedFilePaths);
            Assert.IsNotNull(getDefaultAppMetaData);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ReadAppMetaDataFromFile = readAppMetaDataFromFile;
            GetAppMetaDataFilePath = getAppMetaDataFilePath;
            GetAppMetaDataDeprecatedFilePaths = getAppMetaDataDeprecatedFilePaths;
            GetDefaultAppMetaData = getDefaultAppMetaData;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        private AppMetaData Execute(App app)
        {
            // A cached value skips all file reads, so later calls for the same App object return
            // it while MetaDataCache holds a value, even if the files change.
            if (app.MetaDataCache.HasValue)
            {
                return app.MetaDataCache.Value;
            }

            // Fetched up front so the failure handlers below and the final fallback share one
            // default value.
            AppMetaData defaultResult = GetDefaultAppMetaData();
            // The handlers decide whether deprecated files are searched: a missing file yields
            // null, but a deserialize failure or unsupported format version yields the default.
            // For example, if the main file exists with an unsupported format version, result is
            // the default and HasValue is true, so the deprecated search is skipped and the
            // default is cached.
            AppMetaData? result = ReadAppMetaDataFromFile(GetAppMetaDataFilePath(app), null, (NotExistingFile e) => null, (MetaDataDeserializeFailure e) => defaultResult, (UnsupportedMetaDataFormatVersion e) => defaultResult);

            if (!result.HasValue)
            {
                // Do not find deprecated files if meta data is loaded from custom path
                if (!app.OverrideMetaDataFileName.HasValue)
                {
                    // Paths are tried in the order returned. Any failure on a deprecated file
                    // yields null and moves on, and the first file that reads successfully ends
                    // the loop.
                    foreach (TalteNo.Core.IO.Path path in GetAppMetaDataDeprecatedFilePaths(app))
                    {
                        result = ReadAppMetaDataFromFile(path, null, (NotExistingFile e) => null, (MetaDataDeserializeFailure e) => null, (UnsupportedMetaDataFormatVersion e) => null);

                        if (result.HasValue)
                        {
                            break;
                        }
                    }
                }
            }

            // From here on result has a value, so the .Value reads below cannot fail.
            result = result ?? defaultResult;

            // The cache is written even when the default was used, so a metadata file appearing
            // later is not read through this function for this App object.
            app.MetaDataCache = result.Value;

            return result.Value;
        }

        /// <summary>
        /// The unauthorized-access handler's object result is cast to AppMetaData, so it must
        /// return AppMetaData or null; null gives default(AppMetaData). That value is not cached,
        /// because Execute threw before writing MetaDataCache.
        /// </summary>
        private AppMetaData DelegateExecute(
            App app,
            HandleExceptionAndReturnDelegate<UnauthorizedAccess> onUnauthorizedAccess)
        {
            // Checked outside the try block, so a null app is not wrapped in FunctionFatalError.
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
                    return result != null ? (AppMetaData) result : default(AppMetaData);
                }

                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at Info level and rethrown unwrapped. FunctionFatalError
                // below is rethrown without a second wrapper, and any other exception is wrapped.
                LogInfo("ReadAppMetaData has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("ReadAppMetaData failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("ReadAppMetaData finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public ReadAppMetaDataDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory that returns the delegate, making ReadAppMetaDataDelegate the
        /// Autofac service.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            builder.Register(context => new ReadAppMetaData(
                context.Resolve<ReadAppMetaDataFromFileDelegate>(),
                context.Resolve<GetAppMetaDataFilePathDelegate>(),
                context.Resolve<GetAppMetaDataDeprecatedFilePathsDelegate>(),
                context.Resolve<GetDefaultAppMetaDataDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Helpers that wrap the message and optional exception in a LogMessage with a fixed level
        /// for Log.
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
