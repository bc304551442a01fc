/*
 * Reads app metadata from the JSON layout that has no format version, in which a single
 * "_fileVersions" object maps each path to a version number. DelegateExecute backs the delegate
 * from GetDelegate and handles failures the same way as the 2.x reader. Execute reads the JSON,
 * turns each pair into an entry, and works out the installed version from the entries. Unreadable
 * JSON or a null root fails the call, while pairs that fail validation are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public class DeserializeMetaDataFromUnversionedFormat
    {
        /// <summary>
        /// Only _fileVersions is read; other properties in the text are ignored, and if it is
        /// missing, FileVersionIds stays null.
        /// </summary>
        private class SerializationData
        {
            [JsonProperty("_fileVersions")]
            public Dictionary<string, int> FileVersionIds;
        }

        // Result.

        private AppMetaData Execute(Text value)
        {
            SerializationData data;
            // A value in _fileVersions that cannot be read as an int makes Json.NET throw, and
            // that becomes a MetaDataDeserializeFailure for the whole text.
            try
            {
                data = JsonConvert.DeserializeObject<SerializationData>(value);
            }
            catch (Exception exception)
            {
                throw new MetaDataDeserializeFailure(value, exception);
            }

            if (data == null)
            {
                throw new MetaDataDeserializeFailure(value);
            }

            ImmutableArray<AppMetaDataEntry> entries;
            if (data.FileVersionIds == null)
            {
                entries = ImmutableArray<AppMetaDataEntry>.Empty;
            }
            else
            {
                // Pairs that fail validation come back without a value and are dropped before the
                // installed version is worked out.
                entries = data.FileVersionIds.Select(CreateAppMetaDataEntry).Where(x => x.HasValue).Select(x => x.Value).AsImmutable();
            }

            // The installed version is known only when every kept entry has the same version id:
            // {"a": 5, "b": 5} gives 5, {"a": 5, "b": 6} gives null, and no entries gives null.
            // Each entry is compared with the first, so dictionary order does not change the
            // result.
            AppVersionId? installedVersionId = null;

            if (entries.Any())
            {
                AppVersionId firstEntryVersionId = entries[0].VersionId;

                if (entries.All(x => x.VersionId == firstEntryVersionId))
                {
                    installedVersionId = firstEntryVersionId;
                }
            }

            // This format carries no secrets or license data, so only installedVersionId is set,
            // passed as both the sixth and the seventh argument.
            AppInfo appInfo = new AppInfo(
                null,
                null,
                null,
                null,
                null,
                installedVersionId,
                installedVersionId,
                null,
                null,
                null);

            return new AppMetaData(appInfo, entries);
        }

        /// <summary>
        /// Turns one path/version pair into an entry; when AppPath or AppVersionId validation
        /// fails, it logs a warning and returns no value.
        /// </summary>
        private AppMetaDataEntry? CreateAppMetaDataEntry(KeyValuePair<string, int> x)
        {
            try
            {
                Assert.IsNotNull(x.Key);
                return new AppMetaDataEntry(new AppPath(x.Key), new AppVersionId(x.Value));
            }
            catch (ValidationFailed exception)
            {
                LogWarning("Validation of deserialized entry failed.", exception);
                return null;
            }
        }

        // Metadata.

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All three delegates are checked with Assert.IsNotNull when the object is built.
        /// </summary>
        public DeserializeMetaDataFromUnversionedFormat(
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Uses the same failure mapping as the 2.x reader: with no handler the failure is
        /// rethrown, a null handler result gives default(AppMetaData), cancellation and
        /// FunctionFatalError are logged and rethrown, and any other exception is logged and
        /// wrapped in FunctionFatalError.
        /// </summary>
        private AppMetaData DelegateExecute(
            Text value,
            HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure = null)
        {
            Arg.IsValid(value, nameof(value));

            try
            {
                return Execute(value);
            }
            catch (MetaDataDeserializeFailure exception)
            {
                if (onMetaDataDeserializeFailure == null)
                {
                    throw;
                }
                object result = onMetaDataDeserializeFailure(exception);
                if (result == null)
                {
                    return default(AppMetaData);
                }
                return (AppMetaData) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("DeserializeMetaDataFromUnversionedFormat has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DeserializeMetaDataFromUnversionedFormat failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DeserializeMetaDataFromUnversionedFormat finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public DeserializeMetaDataFromUnversionedFormatDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory that resolves the three log delegates, builds an instance and
        /// exposes only its delegate.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new DeserializeMetaDataFromUnversionedFormat(
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
