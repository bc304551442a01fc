/*
 * Builds a per-context Autofac container from the TalteNo assembly modules and sends their log
 * messages, indented by nesting depth, to a log file or to the console. On disposal it closes the
 * log, and if a fatal error was recorded it uploads the log and sends a Sentry event. The
 * constructor throws unless library initialization has already run. SetContainerFuncFatalError
 * must be called before Dispose for that error to be reported. The rest of the file declares
 * version constants, JSON request shapes, and the flag-plus-value structs and enums that carry
 * task states across interop.
 */
using Autofac;
using Newtonsoft.Json;
using TalteNo.Api;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using Sentry;
using System;
using System.IO;
using System.Runtime.InteropServices;

public static partial class LibpkappsNet
{
    private partial class _LibpkappsNetContext : IDisposable
    {
        /// <summary>
        /// Writes one line and flushes the writer, the gzip stream and the file stream in turn, so
        /// each line reaches the file stream right away. If no writer exists after the create
        /// attempt, or any step throws, the text goes to the console instead and is never lost
        /// silently.
        /// </summary>
        private void WriteToLibpkappsNetLogFile(string text)
        {
            try
            {
                CreateLibpkappsNetLogFileWriterIfMissing();

                if (_libpkappsNetLogFileWriter == null)
                {
                    WriteToConsole(text);
                    return;
                }

                // The writer doubles as the lock object, so lines and flushes from concurrent log
                // callbacks do not interleave.
                lock (_libpkappsNetLogFileWriter)
                {
                    _libpkappsNetLogFileWriter.WriteLine(text);
                    _libpkappsNetLogFileWriter.Flush();
                    _libpkappsNetLogFileGzipStream.Flush();
                    _libpkappsNetLogFileStream.Flush();
                }
            }
            catch
            {
                WriteToConsole(text);
            }
        }

        /// <summary>
        /// Fixes the platform, wires the three logging callbacks into the core module, applies API
        /// URL overrides, then registers every module into one container that lives as long as this
        /// context.
        /// </summary>
        public _LibpkappsNetContext(string libpkappsNetContextName)
        {
            _libpkappsNetContextName = libpkappsNetContextName;

            WriteToConsole("Creating libpkapps.NET " + libpkappsNetContextName + " context...");

            // The check comes after the console message, so a failed creation still shows which
            // context was attempted.
            if (!_isLibpkappsNetInitialized)
            {
                throw new InvalidOperationException("libpkapps.NET has not been initialized.");
            }

            // Only the three declared operating system values map to a platform, and any other
            // value, such as an out-of-range cast, throws.
            PlatformType platformType;
            switch (_operatingSystemType)
            {
                case OperatingSystemType.Linux64Bit:
                    platformType = PlatformType.Linux64;
                    break;
                case OperatingSystemType.MacOs64Bit:
                    platformType = PlatformType.Osx64;
                    break;
                case OperatingSystemType.Windows64Bit:
                    platformType = PlatformType.Win64;
                    break;
                default:
                    throw new InvalidOperationException($"Invalid operating system type - {_operatingSystemType}");
            }

            // These locals are captured by all three lambdas below, so indentation and disabled
            // state are shared per context and persist across calls.
            int libpkappsNetLogIndentLevel = 0;
            string libpkappsNetLogIndent = "";
            int libpkappsNetLogDisabledLevel = 0;
            bool isLibpkappsNetLogDisabled = false;
            // The first callback is the log sink. While logging is disabled, only Error messages
            // still get through.
            TalteNo.Core.Properties.AssemblyModule coreModule = new TalteNo.Core.Properties.AssemblyModule(platformType, (message) =>
            {
                if (isLibpkappsNetLogDisabled
                    && message.Type != LogMessageType.Error)
                {
                    return;
                }

                // Uses the round-trip "o" timestamp, then re-inserts the indent after every
                // newline so continuation lines stay aligned. For example, at level 2 the message
                // "a\nb" gets eight spaces before "a" and before "b".
                WriteToLibpkappsNetLogFile($"[{DateTime.Now.ToString("o")}]{libpkappsNetLogIndent}{message.Message.Replace("\n", "\n" + libpkappsNetLogIndent)}");

                // The exception is written as a second timestamped entry with the same indent, not
                // appended to the message line.
                if (message.Exception != null)
                {
                    WriteToLibpkappsNetLogFile($"[{DateTime.Now.ToString("o")}]{libpkappsNetLogIndent}{message.Exception.ToString().Replace("\n", "\n" + libpkappsNetLogIndent)}");
                }
            }, (enabled) =>
            {
                // The second callback enters a scope. Each enter adds one level of four spaces,
                // and a disabled enter also bumps a counter. Logging stays disabled while that
                // counter is above zero, so nested disabled scopes only re-enable once all of them
                // have exited.
                libpkappsNetLogIndentLevel += 1;
                if (!enabled)
                {
                    libpkappsNetLogDisabledLevel += 1;
                }
                libpkappsNetLogIndent = "";
                for (int i = 0; i < libpkappsNetLogIndentLevel; ++i)
                {
                    libpkappsNetLogIndent += "    ";
                }
                isLibpkappsNetLogDisabled = libpkappsNetLogDisabledLevel > 0;
            }, (enabled) =>
            {
                // The exit callback must receive the same enabled value as its matching enter, or
                // the counters drift. For example, enter(false), enter(true), exit(true) leaves
                // the disabled level at 1, and exit(false) brings it back to 0.
                libpkappsNetLogIndentLevel -= 1;
                if (!enabled)
                {
                    libpkappsNetLogDisabledLevel -= 1;
                }
                libpkappsNetLogIndent = "";
                for (int i = 0; i < libpkappsNetLogIndentLevel; ++i)
                {
                    libpkappsNetLogIndent += "    ";
                }
                isLibpkappsNetLogDisabled = libpkappsNetLogDisabledLevel > 0;
            });
            TalteNo.Network.Properties.AssemblyModule networkModule = new TalteNo.Network.Properties.AssemblyModule(coreModule);
            // The defaults hold unless an API URL was configured, and a cache URL only matters
            // when the API URL is also set.
            ApiConnectionSettings apiConnectionSettings = TalteNo.Api.Properties.AssemblyModule.DefaultApiConnectionSettings;
            if (_talteNoApiUrl != null)
            {
                Uri apiUri = new Uri(_talteNoApiUrl);
                Uri apiCacheUri = _talteNoApiCacheUrl == null
                    ? null
                    : new Uri(_talteNoApiCacheUrl);
                // The URL is split into host, path, port and an HTTPS flag. Uri.Port yields the
                // scheme default (443 or 80) when the URL gives no port.
                ApiConnectionServer apiConnectionServer = new ApiConnectionServer(
                    apiUri.Host,
                    apiUri.LocalPath,
                    apiUri.Port,
                    apiUri.Scheme == Uri.UriSchemeHttps);
                // The cache server is optional, and Nullable is used so the settings below get
                // either zero or one cache server.
                ApiConnectionServer? apiCacheConnectionServer = apiCacheUri == null
                    ? (ApiConnectionServer?)null
                    : new ApiConnectionServer(
                        apiCacheUri.Host,
                        apiCacheUri.LocalPath,
                        apiCacheUri.Port,
                        apiCacheUri.Scheme == Uri.UriSchemeHttps);
                // The cache list is empty when no cache URL was given, otherwise it holds that
                // single server.
                apiConnectionSettings = new ApiConnectionSettings(apiConnectionServer, new TalteNo.Core.CSharp.ImmutableArray<ApiConnectionServer>((apiCacheConnectionServer.HasValue) ? new[] { apiCacheConnectionServer.Value } : new ApiConnectionServer[] { }));
            }
            ApiConnectionSettings keysApiConnectionSettings = TalteNo.Api.Properties.AssemblyModule.DefaultKeysApiConnectionSettings;
            // The keys API override never gets cache servers; it always uses an empty list.
            if (_talteNoKeysApiUrl != null)
            {
                Uri apiUri = new Uri(_talteNoKeysApiUrl);
                ApiConnectionServer apiConnectionServer = new ApiConnectionServer(apiUri.Host, apiUri.LocalPath, apiUri.Port, apiUri.Scheme == Uri.UriSchemeHttps);
                keysApiConnectionSettings = new ApiConnectionSettings(apiConnectionServer, TalteNo.Core.CSharp.ImmutableArray<ApiConnectionServer>.Empty);
            }
            // The client identifier combines the library version and the configured client id, for
            // example "libpkapps:2.4.2;" followed by the id.
            TalteNo.Api.Properties.AssemblyModule apiModule = new TalteNo.Api.Properties.AssemblyModule("libpkapps:" + _LibpkappsNetVersion.Text + ";" + _talteNoApiClientId, apiConnectionSettings, keysApiConnectionSettings, coreModule, networkModule);
            TalteNo.Apps.Properties.AssemblyModule appsModule = new TalteNo.Apps.Properties.AssemblyModule(coreModule);
            TalteNo.Apps.Remote.Properties.AssemblyModule remoteAppsModule = new TalteNo.Apps.Remote.Properties.AssemblyModule(coreModule);
            // The updating module takes the core, network, apps and remote modules, so all of
            // those are constructed before it.
            TalteNo.Apps.Updating.Properties.AssemblyModule appsUpdatingModule = new TalteNo.Apps.Updating.Properties.AssemblyModule(coreModule, networkModule, appsModule, remoteAppsModule);
            TalteNo.Librsync.Properties.AssemblyModule librsyncModule = new TalteNo.Librsync.Properties.AssemblyModule();
            TalteNo.LibTurboPatch.Properties.AssemblyModule libTurboPatchModule = new TalteNo.LibTurboPatch.Properties.AssemblyModule();

            // With Autofac, when two modules register the same service, the later registration
            // becomes the default, so this order decides which implementation Resolve returns.
            ContainerBuilder containerBuilder = new ContainerBuilder();
            containerBuilder.RegisterModule(coreModule);
            containerBuilder.RegisterModule(networkModule);
            containerBuilder.RegisterModule(apiModule);
            containerBuilder.RegisterModule(librsyncModule);
            containerBuilder.RegisterModule(libTurboPatchModule);
            containerBuilder.RegisterModule(appsModule);
            containerBuilder.RegisterModule(remoteAppsModule);
            containerBuilder.RegisterModule(appsUpdatingModule);
            // The built container is kept in a field and serves every ContainerResolve call on
            // this context.
            _container = containerBuilder.Build();

            WriteToConsole("libpkapps.NET context " + libpkappsNetContextName + " successfuly created.");
        }

        /// <summary>
        /// Resolves from this context's container; Autofac throws if T was never registered by any
        /// module.
        /// </summary>
        public T ContainerResolve<T>()
        {
            return _container.Resolve<T>();
        }

        /// <summary>
        /// Only stores the error. Dispose is what logs and reports it, and only while the field is
        /// non-null.
        /// </summary>
        public void SetContainerFuncFatalError(FunctionFatalError funcFatalError)
        {
            _containerFuncFatalError = funcFatalError;
        }

        /// <summary>
        /// Runs the full managed path, then suppresses the finalizer so cleanup is not repeated by
        /// the GC.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// From the finalizer only the log is closed; the upload and Sentry steps need disposing
        /// set to true.
        /// </summary>
        ~_LibpkappsNetContext()
        {
            Dispose(false);
        }

        /// <summary>
        /// The whole body sits inside a try/catch, so no failure here escapes, including when
        /// called from the finalizer thread.
        /// </summary>
        private void Dispose(bool disposing)
        {
            try
            {
                WriteToConsole("Disposing libpkapps.NET context...");

                // The fatal error text goes into the log before it is closed, creating the log
                // when nothing was logged before. The streams are then disposed from the outside
                // in, writer, gzip and file, so the gzip footer is written before the file closes.
                // Each field is set to null, and the fatal error once reported, so a second
                // Dispose skips these blocks.
                if (_containerFuncFatalError != null)
                {
                    WriteToLibpkappsNetLogFile(_containerFuncFatalError.ToString());
                }

                if (_libpkappsNetLogFileWriter != null)
                {
                    _libpkappsNetLogFileWriter.Flush();
                    _libpkappsNetLogFileWriter.Dispose();
                    _libpkappsNetLogFileWriter = null;
                    _libpkappsNetLogFileGzipStream.Dispose();
                    _libpkappsNetLogFileGzipStream = null;
                    _libpkappsNetLogFileStream.Dispose();
                    _libpkappsNetLogFileStream = null;
                }

                // The network steps run only on explicit disposal, after the log file has been
                // closed so the full compressed log is on disk.
                if (disposing)
                {
                    WriteToConsole("Managed disposing libpkapps.NET context...");

                    if (_containerFuncFatalError != null)
                    {
                        // The URL carries over from the upload step to the Sentry step; it stays
                        // null if the upload was skipped or failed.
                        string libpkappsNetLogUrl = null;
                        try
                        {
                            WriteToConsole("Uploading libpkapps.NET log...");

                            // A null path or a missing file skips the upload, but the Sentry event
                            // is still sent.
                            if (_libpkappsNetLogFilePath == null
                                || !File.Exists(_libpkappsNetLogFilePath))
                            {
                                WriteToConsole("libpkapps.NET log doesn't exist, it won't be uploaded.");
                            }
                            else
                            {
                                // Blocks until the upload finishes, naming it with a fresh Guid. A
                                // null result counts as failure, and a thrown error lands in the
                                // catch below.
                                libpkappsNetLogUrl = _uploadLibpkappsNetLogAsync(_libpkappsNetLogFilePath, Guid.NewGuid().ToString()).Result;

                                WriteToConsole(libpkappsNetLogUrl != null
                                    ? "libpkapps.NET log has been uploaded and is available at " + libpkappsNetLogUrl
                                    : "Failed to upload libpkapps.NET log.");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteToConsole("Failed to upload libpkapps.NET log.");
                            WriteToConsole(ex.ToString());
                        }
                        // Sent whether or not the upload succeeded; the "log_url" extra is added
                        // only when a URL came back.
                        try
                        {
                            WriteToConsole("Sending libpkapps.NET Sentry event...");

                            using (SentryClient sentryClient = _getLibpkappsNetSentryClient())
                            {
                                // The event is built from the stored error's InnerException, not
                                // from the wrapper itself.
                                SentryEvent sentryEvent = new SentryEvent(_containerFuncFatalError.InnerException);

                                if (libpkappsNetLogUrl != null)
                                {
                                    sentryEvent.SetExtra("log_url", libpkappsNetLogUrl);
                                }
                                sentryClient.CaptureEvent(sentryEvent);
                            }

                            WriteToConsole("libpkapps.NET Sentry event sent.");
                        }
                        catch (Exception ex)
                        {
                            WriteToConsole("Failed to send libpkapps.NET Sentry event.");
                            WriteToConsole(ex.ToString());
                        }

                        // Cleared after reporting so a second explicit Dispose does not upload or
                        // report again.
                        _containerFuncFatalError = null;
                    }

                    WriteToConsole("libpkapps.NET context disposed.");
                }

                WriteToConsole("libpkapps.NET context disposed.");
            }
            catch (Exception ex)
            {
                WriteToConsole("Disposing libpkapps.NET context failed.");
                WriteToConsole(ex.ToString());
            }
        }
    }

    /// <summary>
    /// With an empty Suffix, Text is "2.4.2"; this text is part of the API client identifier built
    /// in the constructor.
    /// </summary>
    private static class _LibpkappsNetVersion
    {
        public const int Major = 2;

        public const int Minor = 4;

        public const int Patch = 2;

        public const string Suffix = "";

        public static readonly string Text = $"{Major}.{Minor}.{Patch}{Suffix}";
    }

    /// <summary>
    /// JSON body whose properties are serialized under the snake_case names in the attributes.
    /// </summary>
    private struct RequestPutUrlContent
    {
        [JsonProperty("app_id")]
        public string AppId { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("priority")]
        public string Priority { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("compression")]
        public string Compression { get; set; }
    }

    /// <summary>
    /// Response shape from which only the "url" field is read.
    /// </summary>
    private struct RequestPutUrlResponseData
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// Each value maps to one platform in the context constructor; a value added here also needs a
    /// case there.
    /// </summary>
    public enum OperatingSystemType
    {
        Linux64Bit,
        MacOs64Bit,
        Windows64Bit
    }

    /// <summary>
    /// An optional int sent as a flag plus a value, where value is meaningful only when
    /// hasValueField is true. U1 marshals the bool as one byte rather than the default four-byte
    /// Win32 BOOL, which keeps the layout the native side expects.
    /// </summary>
    public struct GetTalteNoAppInstalledVersionIdResult
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool hasValueField;
        public int value;
    }

    /// <summary>
    /// Same flag-plus-value pattern, wrapping the nested last-operation state.
    /// </summary>
    public struct GetTalteNoAppLastFilesOperationTaskStateResult
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool hasValueField;
        public TalteNoAppLastFilesOperationTaskState value;
    }

    public struct GetTalteNoAppLastInstalledVersionIdResult
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool hasValueField;
        public int value;
    }

    /// <summary>
    /// Byte counts for packages and files separately, each with a total and a per-second rate. long
    /// allows totals above 2 GB.
    /// </summary>
    public struct TalteNoAppFilesOperationTaskProgress
    {
        public long packagesProcessedBytesCount;
        public long packagesTotalBytesCount;
        public long packagesProcessedBytesCountPerSecond;
        public long filesProcessedBytesCount;
        public long filesTotalBytesCount;
        public long filesProcessedBytesCountPerSecond;
    }

    /// <summary>
    /// The enum values are implicit ints numbered from 0 in declaration order and pass across
    /// interop as those numbers, so inserting or reordering members changes what the other side
    /// reads.
    /// </summary>
    public enum TalteNoAppInstallTaskError
    {
        Fatal,
        Cancelled,
        OutOfTalteNoAppDirFreeSpace,
        UnauthorizedAccessToTalteNoAppDir,
        RequiredTalteNoAppLicenseKey,
        InvalidTalteNoAppLicenseKey,
        BlockedTalteNoAppLicenseKey,
        InvalidTalteNoAppAuthKey,
        ExpiredTalteNoAppAuthKey,
        InvalidTalteNoAppPassword
    }

    /// <summary>
    /// The progress and error fields are valid only when their has-flags are set, and they are read
    /// while status moves from Initializing to Finished.
    /// </summary>
    public struct TalteNoAppInstallTaskState
    {
        public int id;
        public TalteNoAppInstallTaskStatus status;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasProgressField;
        public TalteNoAppFilesOperationTaskProgress progress;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasErrorField;
        public TalteNoAppInstallTaskError error;
    }

    public enum TalteNoAppInstallTaskStatus
    {
        Initializing,
        WaitingForTargetVersionToBePublished,
        Processing,
        Finished
    }

    /// <summary>
    /// Each of the three nested last-task states is meaningful only when its own flag is true, so
    /// any mix of install, update and repair state may be present.
    /// </summary>
    public struct TalteNoAppLastFilesOperationTaskState
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool hasTalteNoAppLastInstallTaskStateField;
        public TalteNoAppLastInstallTaskState talteNoAppLastInstallTaskState;

        [MarshalAs(UnmanagedType.U1)]
        public bool hasTalteNoAppLastUpdateTaskStateField;
        public TalteNoAppLastUpdateTaskState talteNoAppLastUpdateTaskState;

        [MarshalAs(UnmanagedType.U1)]
        public bool hasTalteNoAppLastRepairTaskStateField;
        public TalteNoAppLastRepairTaskState talteNoAppLastRepairTaskState;
    }

    /// <summary>
    /// The last-task variants drop the id and status and keep only the flagged progress and error.
    /// </summary>
    public struct TalteNoAppLastInstallTaskState
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool hasProgressField;
        public TalteNoAppFilesOperationTaskProgress progress;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasErrorField;
        public TalteNoAppInstallTaskError error;
    }

    public struct TalteNoAppLastRepairTaskState
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool hasProgressField;
        public TalteNoAppFilesOperationTaskProgress progress;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasErrorField;
        public TalteNoAppRepairTaskError error;
    }

    public struct TalteNoAppLastUpdateTaskState
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool hasProgressField;
        public TalteNoAppFilesOperationTaskProgress progress;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasErrorField;
        public TalteNoAppUpdateTaskError error;
    }

    public enum TalteNoAppMoveTaskError
    {
        Fatal,
        Cancelled,
        OutOfTalteNoAppNewDirFreeSpace,
        UnauthorizedAccessToTalteNoAppDir,
        UnauthorizedAccessToTalteNoAppNewDir
    }

    /// <summary>
    /// Move tasks report no progress, only a finished flag and an optional error.
    /// </summary>
    public struct TalteNoAppMoveTaskState
    {
        public int id;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasFinished;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasErrorField;
        public TalteNoAppMoveTaskError error;
    }

    public enum TalteNoAppRepairTaskError
    {
        Fatal,
        Cancelled,
        OutOfTalteNoAppDirFreeSpace,
        UnauthorizedAccessToTalteNoAppDir,
        RequiredTalteNoAppLicenseKey,
        InvalidTalteNoAppLicenseKey,
        BlockedTalteNoAppLicenseKey,
        InvalidTalteNoAppAuthKey,
        ExpiredTalteNoAppAuthKey,
        InvalidTalteNoAppPassword
    }

    /// <summary>
    /// Same layout as the install state, but its error uses the repair error enum.
    /// </summary>
    public struct TalteNoAppRepairTaskState
    {
        public int id;
        public TalteNoAppRepairTaskStatus status;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasProgressField;
        public TalteNoAppFilesOperationTaskProgress progress;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasErrorField;
        public TalteNoAppRepairTaskError error;
    }

    public enum TalteNoAppRepairTaskStatus
    {
        Initializing,
        WaitingForTargetVersionToBePublished,
        Processing,
        Finished
    }

    public enum TalteNoAppUninstallTaskError
    {
        Fatal,
        Cancelled,
        UnauthorizedAccessToTalteNoAppDir
    }

    /// <summary>
    /// Like the move state, uninstall reports completion through hasFinished plus an optional
    /// error.
    /// </summary>
    public struct TalteNoAppUninstallTaskState
    {
        public int id;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasFinished;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasErrorField;
        public TalteNoAppUninstallTaskError error;
    }

    public enum TalteNoAppUpdateTaskError
    {
        Fatal,
        Cancelled,
        OutOfTalteNoAppDirFreeSpace,
        UnauthorizedAccessToTalteNoAppDir,
        RequiredTalteNoAppLicenseKey,
        InvalidTalteNoAppLicenseKey,
        BlockedTalteNoAppLicenseKey,
        InvalidTalteNoAppAuthKey,
        ExpiredTalteNoAppAuthKey,
        InvalidTalteNoAppPassword
    }

    /// <summary>
    /// Same layout as the install state, with update-specific status and error enums.
    /// </summary>
    public struct TalteNoAppUpdateTaskState
    {
        public int id;
        public TalteNoAppUpdateTaskStatus status;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasProgressField;
        public TalteNoAppFilesOperationTaskProgress progress;
        [MarshalAs(UnmanagedType.U1)]
        public bool hasErrorField;
        public TalteNoAppUpdateTaskError error;
    }

    public enum TalteNoAppUpdateTaskStatus
    {
        Initializing,
        WaitingForTargetVersionToBePublished,
        Processing,
        Finished
    }

    /// <summary>
    /// Each start result carries just the new task's id, which later identifies that task.
    /// </summary>
    public struct StartTalteNoAppInstallTaskResult
    {
        public int talteNoAppInstallTaskId;
    }

    public struct StartTalteNoAppRepairTaskResult
    {
        public int talteNoAppRepairTaskId;
    }

    /// <summary>
    /// This result carries a process id rather than a task id.
    /// </summary>
    public struct StartTalteNoAppResult
    {
        public int talteNoAppProcessId;
    }

    public struct StartTalteNoAppUninstallTaskResult
    {
        public int talteNoAppUninstallTaskId;
    }

    public struct StartTalteNoAppUpdateTaskResult
    {
        public int talteNoAppUpdateTaskId;
    }
}
