/*
 * Turns a metadata record stored as JSON in format version 1.x into an AppMetaData value.
 * DelegateExecute is the entry point handed out through GetDelegate. It checks the argument, runs
 * Execute and maps its exceptions for the caller. Execute first asks the injected
 * DeserializeMetaDataFormatVersion delegate for the version, then reads the JSON into the private
 * SerializationData shape and its nested structs. It converts each field into its domain type,
 * with GetAppStartInfo and CreateAppMetaDataEntry handling start info and file entries. Values
 * that fail validation are mostly logged as warnings and dropped, so that a partly bad record
 * still loads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using TalteNo.Core;
using System;
using Autofac;
using System.Collections.Generic;
using System.Linq;

namespace TalteNo.Apps.Serialization
{
    /// <summary>
    /// The only instance state is the four delegates set in the constructor. Execute and its
    /// helpers keep every intermediate value in locals, so one instance can serve repeated calls.
    /// </summary>
    public class DeserializeMetaDataFrom1_x_x
    {
        /// <summary>
        /// Mirrors the JSON layout of a 1.x record. The keys mix snake_case, camelCase and a
        /// leading underscore, so each JsonProperty name has to stay exactly as written for
        /// existing records to keep loading.
        /// </summary>
        private class SerializationData
        {
            /// <summary>
            /// Execute takes the format version from the DeserializeMetaDataFormatVersion delegate
            /// rather than from this field.
            /// </summary>
            [JsonProperty("version")]
            public string Version;
            [JsonProperty("secret")]
            public string Secret;
            [JsonProperty("hashed_secret")]
            public string HashedSecret;
            [JsonProperty("product_key")]
            public string ProductKey;
            [JsonProperty("encrypted_license_secret")]
            public string EncryptedLicenseSecret;
            [JsonProperty("encryptedPassword")]
            public string EncryptedPassword;
            /// <summary>
            /// This is nullable so that a missing key can be told apart from false. A missing key
            /// makes Execute infer the installed version from the file entries instead.
            /// </summary>
            [JsonProperty("is_installed")]
            public bool? IsInstalled;
            /// <summary>
            /// This is read only when is_installed is present and true. In every other case it has
            /// no effect on the result.
            /// </summary>
            [JsonProperty("installed_version_id")]
            public int? InstalledVersionId;
            /// <summary>
            /// When this key is absent, the last installed id falls back to whatever installed id
            /// Execute resolved.
            /// </summary>
            [JsonProperty("last_installed_version_id")]
            public int? LastInstalledVersionId;
            [JsonProperty("start_exe_path")]
            public string StartExePath;
            [JsonProperty("start_exe_args")]
            public string StartExeArgs;
            /// <summary>
            /// A missing key or a JSON null leaves this null, and then the result carries no task
            /// state.
            /// </summary>
            [JsonProperty("lastFilesOperationTaskState")]
            public AppLastFilesOperationTaskStateSerializationData? LastFilesOperationTaskState;
            [JsonProperty("lastUnfinishedWriteFileDataOperationInfo")]
            public AppLastUnfinishedWriteFileDataOperationInfoSerializationData? LastUnfinishedWriteFileDataOperationInfo;
            /// <summary>
            /// Each pair maps a file path to a version id and becomes one AppMetaDataEntry through
            /// CreateAppMetaDataEntry.
            /// </summary>
            [JsonProperty("_fileVersions")]
            public Dictionary<string, int> FileVersionIds;
        }

        /// <summary>
        /// The record may fill any of these three slots, but Execute turns at most one of them into
        /// domain state.
        /// </summary>
        public struct AppLastFilesOperationTaskStateSerializationData
        {
            [JsonProperty("lastInstallTaskState")]
            public AppLastInstallTaskStateSerializationData? AppLastInstallTaskState;
            [JsonProperty("lastUpdateTaskState")]
            public AppLastUpdateTaskStateSerializationData? AppLastUpdateTaskState;
            [JsonProperty("lastRepairTaskState")]
            public AppLastRepairTaskStateSerializationData? AppLastRepairTaskState;
        }

        /// <summary>
        /// The install, update and repair task-state structs share one shape and differ only in the
        /// type of their error field.
        /// </summary>
        public struct AppLastInstallTaskStateSerializationData
        {
            [JsonProperty("versionId")]
            public int? VersionId;
            [JsonProperty("progress")]
            public AppFilesOperationTaskProgressSerializationData? Progress;
            [JsonProperty("error")]
            public AppInstallTaskError? Error;
        }

        public struct AppLastUpdateTaskStateSerializationData
        {
            [JsonProperty("versionId")]
            public int? VersionId;
            [JsonProperty("progress")]
            public AppFilesOperationTaskProgressSerializationData? Progress;
            [JsonProperty("error")]
            public AppUpdateTaskError? Error;
        }

        public struct AppLastRepairTaskStateSerializationData
        {
            [JsonProperty("versionId")]
            public int? VersionId;
            [JsonProperty("progress")]
            public AppFilesOperationTaskProgressSerializationData? Progress;
            [JsonProperty("error")]
            public AppRepairTaskError? Error;
        }

        /// <summary>
        /// These counters are non-nullable longs, so a progress object that lacks a key reads that
        /// counter as 0.
        /// </summary>
        public struct AppFilesOperationTaskProgressSerializationData
        {
            [JsonProperty("bytesCount")]
            public long BytesCount;
            [JsonProperty("totalBytesCount")]
            public long TotalBytesCount;
            [JsonProperty("bytesCountPerSecond")]
            public long BytesCountPerSecond;
        }

        /// <summary>
        /// Missing keys leave FilePath null and the two numbers at 0. These values go straight to
        /// unguarded constructors in Execute.
        /// </summary>
        public struct AppLastUnfinishedWriteFileDataOperationInfoSerializationData
        {
            [JsonProperty("filePath")]
            public string FilePath;
            [JsonProperty("fileVersionId")]
            public int FileVersionId;
            [JsonProperty("fileLastBytesCount")]
            public long FileLastBytesCount;
        }

        /// <summary>
        /// Builds the result in a fixed order: version check, JSON parse, the five secret-like
        /// fields, file entries, installed id, last installed id, task state, unfinished write
        /// info, start info, and finally assembly. Validation problems in optional fields become
        /// nulls plus warnings. Parse and version problems throw MetaDataDeserializeFailure.
        /// </summary>
        private AppMetaData Execute(Text value)
        {
            // Only the major version is checked; any 1.x record is accepted and anything else, or
            // an unreadable version, is reported as a deserialize failure.
            var version = DeserializeMetaDataFormatVersion(value, null);

            if (version == null || version.Value.Major != 1)
            {
                // The failure carries the raw input. No inner exception is attached, because
                // nothing was thrown at this point.
                throw new MetaDataDeserializeFailure(value, null);
            }

            SerializationData data;

            try
            {
                // Enums such as the task errors are read as snake_case strings, and integer values
                // are still accepted.
                var serializerSettings = new JsonSerializerSettings
                {
                    Converters =
                    {
                        new StringEnumConverter(new SnakeCaseNamingStrategy(), true)
                    }
                };

                // Any parse error is wrapped so callers see only MetaDataDeserializeFailure for
                // malformed input.
                data = JsonConvert.DeserializeObject<SerializationData>((string)value, serializerSettings);
            }
            catch (Exception exception)
            {
                // The original exception is kept as the inner exception, so the parser's message
                // stays available to whoever handles the failure.
                throw new MetaDataDeserializeFailure(value, exception);
            }

            // A JSON literal null deserializes to null without throwing, so it is rejected here.
            if (data == null)
            {
                throw new MetaDataDeserializeFailure(value, null);
            }

            // The five secret-like fields below all follow one pattern: a missing value stays
            // null, and a ValidationFailed from the constructor is logged and also turns into
            // null. Any other exception type escapes and is wrapped later by DelegateExecute.
            AppLicenseKey? appLicenseKey;

            // Unlike the other secret fields, an empty product key is treated the same as a
            // missing one and is not validated.
            if (data.ProductKey == null || data.ProductKey == string.Empty)
            {
                appLicenseKey = null;
            }
            else
            {
                try
                {
                    // The constructor does the validation. Only ValidationFailed is caught here.
                    appLicenseKey = new AppLicenseKey(data.ProductKey);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized license key failed.", exception);
                    appLicenseKey = null;
                }
            }

            AppEncryptedLicenseSecret? appEncryptedLicenseSecret;

            // Only null is checked here, so an empty string still reaches the constructor, and any
            // rejection is logged as a warning.
            if (data.EncryptedLicenseSecret == null)
            {
                appEncryptedLicenseSecret = null;
            }
            else
            {
                try
                {
                    appEncryptedLicenseSecret = new AppEncryptedLicenseSecret(data.EncryptedLicenseSecret);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized encrypted license secret failed.", exception);
                    appEncryptedLicenseSecret = null;
                }
            }

            // A missing encrypted password simply leaves the field null, with no warning.
            AppEncryptedPassword? appEncryptedPassword;

            if (data.EncryptedPassword == null)
            {
                appEncryptedPassword = null;
            }
            else
            {
                try
                {
                    appEncryptedPassword = new AppEncryptedPassword(data.EncryptedPassword);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized encrypted password failed.", exception);
                    appEncryptedPassword = null;
                }
            }

            // The plain secret and the hashed secret are read independently, so a record may yield
            // either one, both or neither.
            AppSecret? appSecret;

            if (data.Secret == null)
            {
                appSecret = null;
            }
            else
            {
                try
                {
                    appSecret = new AppSecret(data.Secret);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized secret failed.", exception);
                    appSecret = null;
                }
            }

            AppHashedSecret? appHashedSecret;

            if (data.HashedSecret == null)
            {
                appHashedSecret = null;
            }
            else
            {
                try
                {
                    appHashedSecret = new AppHashedSecret(data.HashedSecret);
                }
                catch (ValidationFailed exception)
                {
                    // This message is shared with the plain secret above, so the two failures
                    // cannot be told apart in the log.
                    LogWarning("Validation of deserialized secret failed.", exception);
                    appHashedSecret = null;
                }
            }

            ImmutableArray<AppMetaDataEntry> metaDataEntries;

            // A missing _fileVersions map yields an empty array. With is_installed also missing,
            // that in turn makes the installed id null.
            if (data.FileVersionIds == null)
            {
                metaDataEntries = ImmutableArray<AppMetaDataEntry>.Empty;
            }
            else
            {
                // Entries that fail validation come back as null and are filtered out, so one bad
                // file path or version id drops only that entry, not the record.
                metaDataEntries = data.FileVersionIds
                .Select(CreateAppMetaDataEntry)
                .Where(x => x != null)
                .Select(x => x.Value)
                .AsImmutable();
            }

            // The installed id is resolved through four cases: is_installed missing, false, true
            // with an id, or true without an id.
            AppVersionId? installedVersionId;

            // With no is_installed flag, the installed version is inferred from the file entries:
            // only when every entry shares one version id is it taken, e.g. entries at 7, 7, 7
            // give 7 while 7, 7, 8 give none, and installed_version_id is ignored on this path.
            if (data.IsInstalled == null)
            {
                if (metaDataEntries.Length > 0)
                {
                    // The first surviving entry serves as the reference, and entries dropped by
                    // validation take no part in the comparison.
                    var firstEntryVersionId = metaDataEntries[0].VersionId;
                    // Comparison is on the underlying int, so equality does not depend on how
                    // AppVersionId compares itself.
                    if (metaDataEntries.All(x => (int)x.VersionId == (int)firstEntryVersionId))
                    {
                        installedVersionId = firstEntryVersionId;
                    }
                    else
                    {
                        installedVersionId = null;
                    }
                }
                else
                {
                    installedVersionId = null;
                }
            }
            else if (data.IsInstalled.Value == false)
            {
                // An explicit false wins, so any installed_version_id in the record is ignored.
                installedVersionId = null;
            }
            else if (data.InstalledVersionId != null)
            {
                try
                {
                    // With is_installed true and an id present, only the constructor's validation
                    // can still reject the id.
                    installedVersionId = new AppVersionId(data.InstalledVersionId.Value);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized installed version id failed.", exception);
                    installedVersionId = null;
                }
            }
            else
            {
                installedVersionId = null;
                // This case is logged but not thrown, so the record still loads as having no
                // installed version.
                LogWarning("is_installed is set to true, but installed_version_id is missing.");
            }

            // This id is resolved independently of the file entries.
            AppVersionId? lastInstalledVersionId;

            if (data.LastInstalledVersionId == null)
            {
                // A missing last installed id falls back to the installed id resolved above, so
                // this must run after that step; an id present but failing validation gives null
                // rather than the fallback.
                lastInstalledVersionId = installedVersionId;
            }
            else
            {
                try
                {
                    // An id that fails validation is logged and becomes null here.
                    lastInstalledVersionId = new AppVersionId(data.LastInstalledVersionId.Value);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized last installed version id failed.", exception);
                    lastInstalledVersionId = null;
                }
            }

            // This stays null when the record has no task state or when all three slots in it are
            // null.
            AppLastFilesOperationTaskState? lastFilesOperationTaskState = null;

            if (data.LastFilesOperationTaskState != null)
            {
                // All three slots are read up front, and the chain below keeps the first one that
                // is not null.
                var appLastInstallTaskState = data.LastFilesOperationTaskState.Value.AppLastInstallTaskState;
                var appLastUpdateTaskState = data.LastFilesOperationTaskState.Value.AppLastUpdateTaskState;
                var appLastRepairTaskState = data.LastFilesOperationTaskState.Value.AppLastRepairTaskState;

                // Only one pending operation is kept, checked in the order install, update,
                // repair; if the record holds several, the later ones are dropped.
                if (appLastInstallTaskState != null)
                {
                    // A missing version id is allowed and passes through as null.
                    AppVersionId? versionId;
                    if (appLastInstallTaskState.Value.VersionId == null)
                    {
                        versionId = null;
                    }
                    else
                    {
                        // Unlike the top-level ids, this conversion is not wrapped in a
                        // ValidationFailed handler, so an invalid id here escapes Execute and
                        // DelegateExecute turns it into a FunctionFatalError instead of a logged
                        // warning.
                        versionId = new AppVersionId(appLastInstallTaskState.Value.VersionId.Value);
                    }

                    AppFilesOperationTaskProgress? progress;
                    if (appLastInstallTaskState.Value.Progress == null)
                    {
                        progress = null;
                    }
                    else
                    {
                        // The 1.x format stores only three progress counters; the remaining three
                        // arguments are filled with zero.
                        progress = new AppFilesOperationTaskProgress(
                            new BytesCount(appLastInstallTaskState.Value.Progress.Value.BytesCount),
                            new BytesCount(appLastInstallTaskState.Value.Progress.Value.TotalBytesCount),
                            new BytesCount(appLastInstallTaskState.Value.Progress.Value.BytesCountPerSecond),
                            new BytesCount(0L), new BytesCount(0L), new BytesCount(0L));
                    }

                    // The task state is built with only the install slot filled, and the update
                    // and repair slots passed as null.
                    lastFilesOperationTaskState = new AppLastFilesOperationTaskState(new AppLastInstallTaskState(
                            versionId, progress, appLastInstallTaskState.Value.Error
                        ), null, null);
                }
                else if (appLastUpdateTaskState != null)
                {
                    // The update branch repeats the install branch step for step, differing only
                    // in the slot it fills and its error type.
                    AppVersionId? versionId;
                    if (appLastUpdateTaskState.Value.VersionId == null)
                    {
                        versionId = null;
                    }
                    else
                    {
                        // As in the install branch, a version id that fails validation is not
                        // caught here.
                        versionId = new AppVersionId(appLastUpdateTaskState.Value.VersionId.Value);
                    }

                    AppFilesOperationTaskProgress? progress;
                    if (appLastUpdateTaskState.Value.Progress == null)
                    {
                        progress = null;
                    }
                    else
                    {
                        // Missing counters are filled with zeros here, just as in the install
                        // branch.
                        progress = new AppFilesOperationTaskProgress(
                            new BytesCount(appLastUpdateTaskState.Value.Progress.Value.BytesCount),
                            new BytesCount(appLastUpdateTaskState.Value.Progress.Value.TotalBytesCount),
                            new BytesCount(appLastUpdateTaskState.Value.Progress.Value.BytesCountPerSecond),
                            new BytesCount(0L), new BytesCount(0L), new BytesCount(0L));
                    }

                    // Only the middle, update slot of the task state is set.
                    lastFilesOperationTaskState = new AppLastFilesOperationTaskState(null, new AppLastUpdateTaskState(
                            versionId, progress, appLastUpdateTaskState.Value.Error
                        ), null);
                }
                else if (appLastRepairTaskState != null)
                {
                    // The repair branch is reached only when both the install and update slots are
                    // null.
                    AppVersionId? versionId;
                    if (appLastRepairTaskState.Value.VersionId == null)
                    {
                        versionId = null;
                    }
                    else
                    {
                        // This conversion has no ValidationFailed handler either, so an invalid id
                        // stops the whole call.
                        versionId = new AppVersionId(appLastRepairTaskState.Value.VersionId.Value);
                    }

                    AppFilesOperationTaskProgress? progress;
                    if (appLastRepairTaskState.Value.Progress == null)
                    {
                        progress = null;
                    }
                    else
                    {
                        progress = new AppFilesOperationTaskProgress(
                            new BytesCount(appLastRepairTaskState.Value.Progress.Value.BytesCount),
                            new BytesCount(appLastRepairTaskState.Value.Progress.Value.TotalBytesCount),
                            new BytesCount(appLastRepairTaskState.Value.Progress.Value.BytesCountPerSecond),
                            new BytesCount(0L), new BytesCount(0L), new BytesCount(0L));
                    }

                    // Only the last, repair slot of the task state is set.
                    lastFilesOperationTaskState = new AppLastFilesOperationTaskState(null, null, new AppLastRepairTaskState(
                            versionId, progress, appLastRepairTaskState.Value.Error
                        ));
                }
            }

            // This stays null when the record has no lastUnfinishedWriteFileDataOperationInfo key.
            AppLastUnfinishedWriteFileDataOperationInfo? lastUnfinishedWriteFileDataOperationInfo = null;

            // These constructors are not guarded either, so a bad path, id or byte count in this
            // block fails the whole call as a fatal error rather than being skipped.
            if (data.LastUnfinishedWriteFileDataOperationInfo != null)
            {
                // With the defaults noted on the struct, a record that has the key but lacks
                // filePath passes null to AppPath.
                lastUnfinishedWriteFileDataOperationInfo = new AppLastUnfinishedWriteFileDataOperationInfo(
                    new AppPath(data.LastUnfinishedWriteFileDataOperationInfo.Value.FilePath),
                    new AppVersionId(data.LastUnfinishedWriteFileDataOperationInfo.Value.FileVersionId),
                    new BytesCount(data.LastUnfinishedWriteFileDataOperationInfo.Value.FileLastBytesCount)
                );
            }

            // Start info depends only on the raw data, so its position in the sequence does not
            // affect the other fields.
            var startInfo = GetAppStartInfo(data);

            // The argument order matters: the secrets first, then the license key, encrypted
            // license secret and encrypted password, the two version ids, start info, and the two
            // operation states.
            var appInfo = new AppInfo(
                appSecret, appHashedSecret,
                appLicenseKey, appEncryptedLicenseSecret,
                appEncryptedPassword,
                installedVersionId,
                lastInstalledVersionId,
                startInfo,
                lastFilesOperationTaskState,
                lastUnfinishedWriteFileDataOperationInfo
            );

            // The file entries go into AppMetaData alongside AppInfo. They are the same array that
            // the installed-id inference used.
            return new AppMetaData(appInfo, metaDataEntries);
        }

        /// <summary>
        /// Returns null instead of throwing whenever the executable path is missing, empty or
        /// invalid.
        /// </summary>
        private AppStartInfo? GetAppStartInfo(SerializationData data)
        {
            // Without a usable executable path the arguments are discarded too, since start info
            // is all or nothing.
            if (string.IsNullOrEmpty(data.StartExePath))
            {
                return null;
            }

            AppPath exePath;
            try
            {
                // A path that fails validation drops the whole start info, not just the path.
                exePath = new AppPath(data.StartExePath);
            }
            catch (ValidationFailed exception)
            {
                LogWarning("Validation of deserialized start executable path failed.", exception);
                return null;
            }

            Text? exeArgs;
            // The arguments are optional. A valid path with no arguments still produces start
            // info, with exeArgs set to null.
            if (data.StartExeArgs == null)
            {
                exeArgs = null;
            }
            else
            {
                try
                {
                    // Invalid arguments are logged and dropped, but the path is kept, so the
                    // result is start info without arguments.
                    exeArgs = new Text(data.StartExeArgs);
                }
                catch (ValidationFailed exception)
                {
                    LogWarning("Validation of deserialized start executable arguments failed.", exception);
                    exeArgs = null;
                }
            }

            return new AppStartInfo(exePath, exeArgs);
        }

        /// <summary>
        /// Serves as the Select projection over the path-to-version map. It returns null for a pair
        /// that fails validation, so the caller can filter that pair out.
        /// </summary>
        private AppMetaDataEntry? CreateAppMetaDataEntry(System.Collections.Generic.KeyValuePair<string, int> x)
        {
            try
            {
                // A failed assertion here is not a ValidationFailed, so it is not caught below and
                // would fail the whole call.
                Assert.IsNotNull(x.Key);

                // Both the path and the version id are validated here. A failure in either drops
                // the entire pair.
                return new AppMetaDataEntry(new AppPath(x.Key), new AppVersionId(x.Value));
            }
            catch (ValidationFailed exception)
            {
                LogWarning("Validation of deserialized entry failed.", exception);
                return null;
            }
        }

        /// <summary>
        /// This delegate decides which format version the input claims to be, before any JSON is
        /// read into SerializationData.
        /// </summary>
        public DeserializeMetaDataFormatVersionDelegate DeserializeMetaDataFormatVersion { get; }

        /// <summary>
        /// Every Log* helper at the end of the class writes through this delegate.
        /// </summary>
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Takes all of its collaborators as delegates, which lets RegisterInContainer build an
        /// instance from container registrations alone.
        /// </summary>
        public DeserializeMetaDataFrom1_x_x(
            DeserializeMetaDataFormatVersionDelegate deserializeMetaDataFormatVersion,
            LogDelegate log, BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Each of the four delegates is asserted non-null, so a missing dependency shows up at
            // construction and not on first use.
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
        /// Only MetaDataDeserializeFailure can be handed to the caller's handler; cancellation and
        /// earlier fatal errors pass through unchanged, and anything else is wrapped as
        /// FunctionFatalError.
        /// </summary>
        private AppMetaData DelegateExecute(Text value, HandleExceptionAndReturnDelegate<MetaDataDeserializeFailure> onMetaDataDeserializeFailure)
        {
            // This runs before the try block, so whatever it throws reaches the caller without
            // going through the exception mapping below.
            Arg.IsValid(value, nameof(value));

            try
            {
                return Execute(value);
            }
            catch (MetaDataDeserializeFailure exception)
            {
                // With no handler supplied, the original failure is rethrown unchanged.
                if (onMetaDataDeserializeFailure == null)
                {
                    throw;
                }
                else
                {
                    // The handler runs inside the catch clause. Any exception it throws therefore
                    // goes straight to the caller and is not caught by the later catch clauses.
                    var ret = onMetaDataDeserializeFailure.Invoke(exception);
                    // A null result from the handler yields a default AppMetaData rather than
                    // throwing.
                    if (ret == null)
                    {
                        return default(AppMetaData);
                    }
                    // The cast also runs inside the catch clause, so a handler result of another
                    // type fails without being wrapped as FunctionFatalError.
                    return (AppMetaData)ret;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown as is, so callers can still
                // detect it as OperationCanceledException.
                LogInfo($"{nameof(DeserializeMetaDataFrom1_x_x)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                // A FunctionFatalError from a nested function is logged and rethrown without
                // another layer of wrapping.
                LogError($"{nameof(DeserializeMetaDataFrom1_x_x)} failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Every remaining exception, including ValidationFailed from the unguarded
                // constructors in Execute, ends up here.
                LogError($"{nameof(DeserializeMetaDataFrom1_x_x)} finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The method group conversion binds this instance, so the returned delegate keeps the
        /// instance and its injected delegates alive.
        /// </summary>
        public DeserializeMetaDataFrom1_x_xDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// The container exposes only the delegate, not the class, so consumers depend on
        /// DeserializeMetaDataFrom1_x_xDelegate.
        /// </summary>
        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // The lambda constructs a new instance and resolves its four delegates from the
            // container. With Autofac's default lifetime, this happens on each resolve.
            builder.Register(context => new DeserializeMetaDataFrom1_x_x(
                context.Resolve<DeserializeMetaDataFormatVersionDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()
            ).GetDelegate());
        }

        /// <summary>
        /// Each helper wraps the message and the optional exception in a LogMessage with its own
        /// level, then passes that message to Log.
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
