/*
 * Converts an AppMetaData value into indented JSON text in the 1.1.0 layout. Execute copies the
 * info into nested serialization structs, choosing at most one of the install, update or repair
 * task states, and then serializes them with enum values written as snake_case names.
 * DelegateExecute wraps Execute with logging and exception translation. GetDelegate exposes it as
 * a SerializeMetaDataTo1_1_0Delegate, and RegisterInContainer lets Autofac build an instance from
 * the three logging delegates and hand out that delegate. Execute reads no instance state, so no
 * data is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public class SerializeMetaDataTo1_1_0
    {
        /// <summary>
        /// Written into the "version" key of every document this class produces.
        /// </summary>
        private const string FormatVersion = "1.1.0";
        
        /// <summary>
        /// Builds the result in three steps: the optional last task state, then the optional
        /// unfinished write info, then the top-level record that embeds both and is serialized. A
        /// null optional source still leaves its key in the JSON with a null value, because the
        /// default settings keep null members.
        /// </summary>
        private Text Execute(AppMetaData value)
        {
            AppLastFilesOperationTaskStateSerializationData? lastFilesOperationTaskState = null;
            // Only one task state reaches the output even when several are set: install is checked
            // first, then update, then repair. For example, if both an install state with version
            // 5 and a repair state are set, only lastInstallTaskState is filled, and the other two
            // keys serialize as null.
            if (value.Info.LastFilesOperationTaskState != null)
            {
                AppLastInstallTaskState? lastInstallTaskState = value.Info.LastFilesOperationTaskState.Value.AppLastInstallTaskState;
                AppLastUpdateTaskState? lastUpdateTaskState = value.Info.LastFilesOperationTaskState.Value.AppLastUpdateTaskState;
                AppLastRepairTaskState? lastRepairTaskState = value.Info.LastFilesOperationTaskState.Value.AppLastRepairTaskState;

                // The three branches differ only in which wrapper field they fill and which error
                // type they copy. A missing progress stays null; otherwise the processed, total
                // and per-second byte counts are cast to long.
                if (lastInstallTaskState != null)
                {
                    var state = new AppLastFilesOperationTaskStateSerializationData();
                    state.AppLastInstallTaskState = new AppLastInstallTaskStateSerializationData()
                    {
                        VersionId = (int?) lastInstallTaskState.Value.VersionId,
                        Progress = lastInstallTaskState.Value.Progress == null
                            ? (AppFilesOperationTaskProgressSerializationData?) null
                            : new AppFilesOperationTaskProgressSerializationData()
                            {
                                BytesCount = (long)lastInstallTaskState.Value.Progress.Value.PackagesProcessedBytesCount,
                                TotalBytesCount = (long)lastInstallTaskState.Value.Progress.Value.PackagesTotalBytesCount,
                                BytesCountPerSecond = (long)lastInstallTaskState.Value.Progress.Value.PackagesProcessedBytesCountPerSecond
                            },
                        Error = lastInstallTaskState.Value.Error
                    };

                    lastFilesOperationTaskState = state;
                }
                else if (lastUpdateTaskState != null)
                {
                    var state = new AppLastFilesOperationTaskStateSerializationData();
                    state.AppLastUpdateTaskState = new AppLastUpdateTaskStateSerializationData()
                    {
                        VersionId = (int?) lastUpdateTaskState.Value.VersionId,
                        Progress = lastUpdateTaskState.Value.Progress == null
                            ? (AppFilesOperationTaskProgressSerializationData?) null
                            : new AppFilesOperationTaskProgressSerializationData()
                            {
                                BytesCount = (long)lastUpdateTaskState.Value.Progress.Value.PackagesProcessedBytesCount,
                                TotalBytesCount = (long)lastUpdateTaskState.Value.Progress.Value.PackagesTotalBytesCount,
                                BytesCountPerSecond = (long)lastUpdateTaskState.Value.Progress.Value.PackagesProcessedBytesCountPerSecond
                            },
                        Error = lastUpdateTaskState.Value.Error
                    };

                    lastFilesOperationTaskState = state;
                }
                else if (lastRepairTaskState != null)
                {
                    var state = new AppLastFilesOperationTaskStateSerializationData();
                    state.AppLastRepairTaskState = new AppLastRepairTaskStateSerializationData()
                    {
                        VersionId = (int?) lastRepairTaskState.Value.VersionId,
                        Progress = lastRepairTaskState.Value.Progress == null
                            ? (AppFilesOperationTaskProgressSerializationData?) null
                            : new AppFilesOperationTaskProgressSerializationData()
                            {
                                BytesCount = (long) lastRepairTaskState.Value.Progress.Value.PackagesProcessedBytesCount,
                                TotalBytesCount = (long) lastRepairTaskState.Value.Progress.Value.PackagesTotalBytesCount,
                                BytesCountPerSecond = (long) lastRepairTaskState.Value.Progress.Value.PackagesProcessedBytesCountPerSecond
                            },
                        Error = lastRepairTaskState.Value.Error
                    };

                    lastFilesOperationTaskState = state;
                }
                else
                {
                    // Reached when the wrapper is present but all three task states are null; the
                    // exception leaves Execute and is handled by DelegateExecute.
                    throw new UnpredictedCondition("Unknown app last files operation task state type.");
                }
            }

            AppLastUnfinishedWriteFileDataOperationInfoSerializationData? lastUnfinishedWriteFileDataOperationInfo = null;
            // The file path, file version id and last byte count are copied with explicit casts
            // into plain string, int and long fields.
            if (value.Info.LastUnfinishedWriteFileDataOperationInfo != null)
            {
                lastUnfinishedWriteFileDataOperationInfo = new AppLastUnfinishedWriteFileDataOperationInfoSerializationData()
                {
                    FilePath = (string)value.Info.LastUnfinishedWriteFileDataOperationInfo.Value.FilePath,
                    FileVersionId = (int)value.Info.LastUnfinishedWriteFileDataOperationInfo.Value.FileVersionId,
                    FileLastBytesCount = (long)value.Info.LastUnfinishedWriteFileDataOperationInfo.Value.FileLastBytesCount
                };
            }
            
            // FileId, ProductKeyEncryption and Version are fixed literals, and the license key is
            // written under "product_key". IsInstalled is derived: an InstalledVersionId of 7
            // gives is_installed true and installed_version_id 7, and a null one gives false and
            // null. Entries become a path-to-version dictionary, so [("a.exe", 3), ("b.dll", 4)]
            // is written as {"a.exe": 3, "b.dll": 4}, and no entries give {}. Two entries with the
            // same path make ToDictionary throw ArgumentException. The start path and arguments
            // are null when StartInfo or the value itself is missing.
            var serializationData = new SerializationData
            {
                FileId = "patcher_data",
                Version = FormatVersion,
                Secret = value.Info.Secret?.Value,
                HashedSecret = value.Info.HashedSecret?.Value,
                ProductKey = value.Info.LicenseKey?.Value,
                EncryptedPassword = value.Info.EncryptedPassword?.Value,
                EncryptedLicenseSecret = value.Info.EncryptedLicenseSecret?.Value,
                ProductKeyEncryption = "none",
                FileVersionIds = value.Entries.ToDictionary(e => (string) e.Path, e => e.VersionId.Value),
                IsInstalled = value.Info.InstalledVersionId != null,
                InstalledVersionId = value.Info.InstalledVersionId?.Value,
                LastInstalledVersionId = value.Info.LastInstalledVersionId?.Value,
                StartExePath = value.Info.StartInfo?.ExecutablePath is AppPath startExePath ? (string) startExePath : null,
                StartExeArgs = value.Info.StartInfo?.ExecutableArgs is Text startExeArgs ? (string) startExeArgs : null,
                LastFilesOperationTaskState = lastFilesOperationTaskState,
                LastUnfinishedWriteFileDataOperationInfo = lastUnfinishedWriteFileDataOperationInfo
            };
            
            // The converter writes enum values as snake_case names. Its second argument makes
            // values that have no named member come out as numbers instead of causing an error.
            var settings = new JsonSerializerSettings()
            {
                Converters =
                {
                    new StringEnumConverter(new SnakeCaseNamingStrategy(), true)
                }
            };

            string json = JsonConvert.SerializeObject(serializationData, Formatting.Indented, settings);
            Assert.IsNotNull(json);
            return new Text(json);
        }
        
        /// <summary>
        /// The JSON keys come from the JsonProperty names, not the field names. Renaming a field
        /// leaves the output unchanged, while changing an attribute changes the format.
        /// </summary>
        private struct SerializationData
        {
            [JsonProperty("file_id")]
            public string FileId;
            [JsonProperty("version")]
            public string Version;
            [JsonProperty("secret")]
            public string Secret;
            [JsonProperty("hashed_secret")]
            public string HashedSecret;
            [JsonProperty("product_key")]
            public string ProductKey;
            [JsonProperty("product_key_encryption")]
            public string ProductKeyEncryption;
            [JsonProperty("encrypted_license_secret")]
            public string EncryptedLicenseSecret;
            [JsonProperty("encryptedPassword")]
            public string EncryptedPassword;
            [JsonProperty("is_installed")]
            public bool IsInstalled;
            [JsonProperty("installed_version_id")]
            public int? InstalledVersionId;
            [JsonProperty("last_installed_version_id")]
            public int? LastInstalledVersionId;
            [JsonProperty("start_exe_path")]
            public string StartExePath;
            [JsonProperty("start_exe_args")]
            public string StartExeArgs;
            [JsonProperty("lastFilesOperationTaskState")]
            public AppLastFilesOperationTaskStateSerializationData? LastFilesOperationTaskState;
            [JsonProperty("lastUnfinishedWriteFileDataOperationInfo")]
            public AppLastUnfinishedWriteFileDataOperationInfoSerializationData? LastUnfinishedWriteFileDataOperationInfo;
            [JsonProperty("_fileVersions")]
            public Dictionary<string, int> FileVersionIds;
        }

        /// <summary>
        /// Byte counters shared by the three task state types, each written as a JSON number.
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
        /// Execute fills exactly one of these three members, and the other two stay null.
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

        public struct AppLastInstallTaskStateSerializationData
        {
            [JsonProperty("versionId")]
            public int? VersionId;
            [JsonProperty("progress")]
            public AppFilesOperationTaskProgressSerializationData? Progress;
            [JsonProperty("error")]
            public AppInstallTaskError? Error;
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
        /// Details of an unfinished file write, copied by Execute from the optional
        /// LastUnfinishedWriteFileDataOperationInfo.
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

        public struct AppLastUpdateTaskStateSerializationData
        {
            [JsonProperty("versionId")]
            public int? VersionId;
            [JsonProperty("progress")]
            public AppFilesOperationTaskProgressSerializationData? Progress;
            [JsonProperty("error")]
            public AppUpdateTaskError? Error;
        }

        /// <summary>
        /// Set by the constructor and fixed for the instance's lifetime; Log receives every message
        /// sent by the helper methods below.
        /// </summary>
        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Each delegate is checked with Assert.IsNotNull before any of them is stored.
        /// </summary>
        public SerializeMetaDataTo1_1_0(LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            this.Log = log;
            this.BeginLogRegion = beginLogRegion;
            this.EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Runs Execute after Arg.IsValid and turns failures into a fixed set of outcomes.
        /// Cancellation is logged at Info level and rethrown unchanged. A FunctionFatalError is
        /// logged and rethrown as it is, so it is not wrapped twice. Any other exception, such as
        /// the ArgumentException from duplicate entry paths, is logged with its details and wrapped
        /// in a new FunctionFatalError. The specific catch clauses must stay before the general
        /// one.
        /// </summary>
        private Text DelegateExecute(AppMetaData value)
        {
            Arg.IsValid(value, "value");
            try
            {
                return Execute(value);
            }
            catch(OperationCanceledException)
            {
                LogInfo("SerializeMetaDataTo1_1_0 has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("SerializeMetaDataTo1_1_0 failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("SerializeMetaDataTo1_1_0 finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        /// <summary>
        /// The returned delegate is bound to this instance, so the instance and its logging
        /// delegates stay alive as long as the delegate is held.
        /// </summary>
        public SerializeMetaDataTo1_1_0Delegate GetDelegate()
        {
            return DelegateExecute;
        }

        /// <summary>
        /// Registers a factory for the delegate type. Under Autofac's default per-dependency
        /// lifetime, each resolution runs the lambda and builds a new instance from the resolved
        /// logging delegates.
        /// </summary>
        public static void RegisterInContainer(ContainerBuilder builder)
        {
            builder.Register<SerializeMetaDataTo1_1_0Delegate>(
                (context) =>
                {
                    var subject = new SerializeMetaDataTo1_1_0(
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>()
                    );

                    return subject.GetDelegate();
                });
        }

        /// <summary>
        /// Each of these helpers wraps the message, a fixed level and an optional exception in a
        /// LogMessage and passes it to Log.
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
