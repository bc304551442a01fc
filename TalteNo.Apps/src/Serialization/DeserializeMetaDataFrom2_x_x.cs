/*
 * Reads app metadata stored as JSON in the 2.x format and builds an AppMetaData from app info plus
 * per-path version entries. Callers use the delegate from GetDelegate, which runs DelegateExecute:
 * it checks the input, runs Execute, and turns failures into a MetaDataDeserializeFailure, the
 * result of the caller's handler, or a FunctionFatalError. Execute first asks the injected
 * format-version delegate for the version and rejects any text whose major is not 2, then reads
 * the JSON and converts each field. Only a missing or wrong version, unreadable JSON or a null
 * root fails the whole call; a field or entry that fails validation is logged and set to null or
 * left out.
 */
using System;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public class DeserializeMetaDataFrom2_x_x
    {
        /// <summary>
        /// Absent JSON properties keep their default, so the strings, InstalledVersionId and
        /// Entries stay null and an entry's VersionId stays 0.
        /// </summary>
        private class SerializationData
        {
            [JsonProperty("version")] public string Version;

            [JsonProperty("licenseKey")] public string LicenseKey;

            [JsonProperty("encryptedLicenseSecret")]
            public string EncryptedLicenseSecret;

            [JsonProperty("hashedSecret")] public string HashedSecret;

            [JsonProperty("installedVersionId")] public int? InstalledVersionId;

            [JsonProperty("entries")] public Entry[] Entries;

            public class Entry
            {
                [JsonProperty("path")] public string Path;

                [JsonProperty("versionId")] public int VersionId;
            }
        }

        // Result.
        private AppMetaData Execute(Text value)
        {
            // The delegate may give no value, and that counts as a failure, as does any major
            // other than 2; a major of 1 or 3 is rejected here before the JSON is read.
            MetaDataFormatVersion? version = DeserializeMetaDataFormatVersion(value);

            if (!version.HasValue || version.Value.Major != 2)
            {
                throw new MetaDataDeserializeFailure(value);
            }

            SerializationData data;
            // Any exception from Json.NET is wrapped, so bad JSON reaches callers only as a
            // MetaDataDeserializeFailure.
            try
            {
                data = JsonConvert.DeserializeObject<SerializationData>(value);
            }
            catch (Exception exception)
            {
                throw new MetaDataDeserializeFailure(value, exception);
            }
            // The JSON literal null deserializes to a null object without throwing, so it is
            // rejected separately.
            if (data == null)
            {
                throw new MetaDataDeserializeFailure(value);
            }
            // Each optional field follows the same rule: absent means null, and a value that fails
            // its type's validation is logged as a warning and treated as absent instead of
            // failing the whole read.
            AppLicenseKey? licenseKey;
            if (data.LicenseKey == null)
            {
                licenseKey = null;
            }
            else
            {
                try
                {
                    licenseKey = new AppLicenseKey(data.LicenseKey);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized license key failed.", exception);
                    licenseKey = null;
                }
            }
            AppEncryptedLicenseSecret? encryptedLicenseSecret;
            if (data.EncryptedLicenseSecret == null)
            {
                encryptedLicenseSecret = null;
            }
            else
            {
                try
                {
                    encryptedLicenseSecret = new AppEncryptedLicenseSecret(data.EncryptedLicenseSecret);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized encrypted license secret failed.", exception);
                    encryptedLicenseSecret = null;
                }
            }
            AppHashedSecret? hashedSecret;
            if (data.HashedSecret == null)
            {
                hashedSecret = null;
            }
            else
            {
                try
                {
                    hashedSecret = new AppHashedSecret(data.HashedSecret);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized secret failed.", exception);
                    hashedSecret = null;
                }
            }
            // InstalledVersionId is int?, so a JSON null or a missing property takes this branch;
            // only a number that is present goes through AppVersionId validation.
            AppVersionId? installedVersionId;
            if (data.InstalledVersionId == null)
            {
                installedVersionId = null;
            }
            else
            {
                try
                {
                    installedVersionId = new AppVersionId(data.InstalledVersionId.Value);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized installed version id failed.", exception);
                    installedVersionId = null;
                }
            }
            ImmutableArray<AppMetaDataEntry> entries;

            if (data.Entries == null)
            {
                entries = ImmutableArray<AppMetaDataEntry>.Empty;
            }
            else
            {
                // Rejected entries come back without a value and are filtered out, so three
                // entries with one null path give two.
                entries = data.Entries.Select(CreateAppMetaDataEntry).Where(x => x.HasValue).Select(x => x.Value).AsImmutable();
            }
            // Only the values this format carries are filled in; every other AppInfo argument is
            // null, and installedVersionId is passed as both the sixth and the seventh argument.
            AppInfo appInfo = new AppInfo(
                null,
                hashedSecret,
                licenseKey,
                encryptedLicenseSecret,
                null,
                installedVersionId,
                installedVersionId,
                null,
                null,
                null);

            return new AppMetaData(appInfo, entries);
        }

        /// <summary>
        /// Returns no value instead of throwing for a null array element, a null path, or a path or
        /// version id that fails validation, and logs a warning in each case; other exceptions go
        /// up to DelegateExecute.
        /// </summary>
        private AppMetaDataEntry? CreateAppMetaDataEntry(SerializationData.Entry data)
        {
            if (data == null)
            {
                LogWarning("Null entry.");
                return null;
            }

            try
            {
                if (data.Path == null)
                {
                    LogWarning("Null entry path.");
                    return null;
                }
                // A versionId missing from the JSON arrives here as 0 and is validated by
                // AppVersionId like any other number.
                return new AppMetaDataEntry(new AppPath(data.Path), new AppVersionId(data.VersionId));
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

        public DeserializeMetaDataFormatVersionDelegate DeserializeMetaDataFormatVersion { get; }

        /// <summary>
        /// All four delegates are required and are checked with Assert.IsNotNull when the object is
        /// built.
        /// </summary>
        public DeserializeMetaDataFrom2_x_x(
            DeserializeMetaDataFormatVersionDelegate deserializeMetaDataFormatVersion,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(deserializeMetaDataFormatVersion);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            DeserializeMetaDataFormatVersion = deserializeMetaDataFormatVersion;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// When no handler is given, a MetaDataDeserializeFailure is rethrown. Otherwise the
        /// handler's result is returned: null becomes default(AppMetaData) and anything else is
        /// cast. Cancellation and FunctionFatalError are logged and rethrown as they are, and any
        /// other exception is logged and wrapped in FunctionFatalError. An exception from the
        /// handler or from the cast leaves the method unwrapped, because sibling catch clauses do
        /// not see it.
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
                LogInfo("DeserializeMetaDataFrom2_x_x has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("DeserializeMetaDataFrom2_x_x failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("DeserializeMetaDataFrom2_x_x finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public DeserializeMetaDataFrom2_x_xDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for the delegate type, not for the class. Resolving the delegate
        /// builds an instance from the container's delegates and returns its GetDelegate result,
        /// and Autofac's default lifetime builds a new instance on each resolve.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register(context => new DeserializeMetaDataFrom2_x_x(
                context.Resolve<DeserializeMetaDataFormatVersionDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and the optional exception in a LogMessage of one level
        /// and passes it to the injected Log delegate.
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
