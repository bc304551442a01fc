/*
 * Exposes a native-callable entry point that validates an app folder, registers an update task in
 * a shared static registry and runs the update on a thread-pool worker. The worker retries while
 * the target version is missing remotely, converts each outcome into a task error, and persists
 * the last update state both on every progress tick and once more at the end. Callers learn the
 * task id through the ref result, and afterwards read the task's status, progress and error from
 * the registry. A per-call context resolves the delegates from a container and owns a
 * gzip-compressed log file, and further helpers build a Sentry client and upload a log through a
 * requested PUT URL.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Apps;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating;
using TalteNo.Core.IO;
using Text = TalteNo.Core.Text;
using Path = TalteNo.Core.IO.Path;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sentry;

#pragma warning disable SYSLIB1054

#pragma warning disable CA1401

public static partial class LibpkappsNet
{
    private static bool _isLibpkappsNetInitialized=false;

    /// <summary>
    /// Process-wide registry shared by every call: it hands out task ids and keeps every started
    /// update task, so a host can look them up later by the id returned in the result.
    /// </summary>
    private static AppTasksState _containerAppTasksState = new AppTasksState();

    /// <summary>
    /// Returns null on success, with result holding the new task id; otherwise returns an error
    /// code string and leaves result unassigned. Success only means the task was queued, because
    /// the update itself runs on a thread-pool worker.
    /// </summary>
    [return: MarshalAs(UnmanagedType.LPUTF8Str)]
    public static string startTalteNoAppUpdateTask([MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppDirPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppOverrideMetaDataFileName, [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppSecret, int talteNoAppTargetVersionId, [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppLicenseKey, [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppAuthKey, [MarshalAs(UnmanagedType.LPUTF8Str)] string talteNoAppPassword, ref StartTalteNoAppUpdateTaskResult result)
    {
        App containerApp;
        AppRemote containerAppRemote;
        AppVersionId containerAppTargetVersionId;
        AppLicenseKey? containerAppLicenseKey;
        AppPassword? containerAppPassword;
        AppUpdateTaskState containerAppUpdateTaskState;
        AppFilesOperationTaskProgress? containerAppLastUpdateTaskStateProgress;
        bool containerHasAppLastFilesOperationTaskFailed;
        AppLastUpdateTaskState? containerAppLastUpdateTaskState;
        SetAppLastFilesOperationTaskStateDelegate containerSetAppLastFilesOperationTaskState;
        WriteAppMetaDataCacheDelegate containerWriteAppMetaDataCache;

        // The context is disposed in every catch below on a synchronous failure, but on success
        // only by the worker's finally block, so ownership passes to the worker once it is queued.
        var libpkappsNetContext = new _LibpkappsNetContext("talteNoAppUpdateTask");
        try
        {
            // Null strings from the native side become null optional wrappers rather than empty
            // values; the secret and directory path have no such check.
            containerApp = new App(new Path(talteNoAppDirPath), talteNoAppOverrideMetaDataFileName==null ? (TalteNo.Core.Text?)null : new TalteNo.Core.Text(talteNoAppOverrideMetaDataFileName));
            containerAppRemote = new AppRemote(new AppSecret(talteNoAppSecret), talteNoAppAuthKey==null ? (AppAuthKey?)null : new AppAuthKey(talteNoAppAuthKey));
            containerAppTargetVersionId = new AppVersionId(talteNoAppTargetVersionId);
            containerAppLicenseKey = talteNoAppLicenseKey==null ? (AppLicenseKey?)null : new AppLicenseKey(talteNoAppLicenseKey);
            containerAppPassword = talteNoAppPassword==null ? (AppPassword?)null : new AppPassword(talteNoAppPassword);
            // Both checks run before anything is registered, so a missing or damaged app directory
            // returns an error code and never creates a task entry.
            if(!libpkappsNetContext.ContainerResolve<DoesAppRootDirExistDelegate>()(containerApp, null))
                throw new AppRootDirDoesNotExist(null);
            // The error callback rethrows any reported error as UnpredictedException, which is not
            // caught specifically and ends as fatal_error.
            if(libpkappsNetContext.ContainerResolve<DoesAppNeedRepairDelegate>()(containerApp, e=>throw new UnpredictedException(e), null))
                throw new AppNeedsRepair(null);
            
            {
                // The stored state may be null, which leaves the failure flag false and the last
                // update state null.
                var appLastFilesOperationTaskState = libpkappsNetContext.ContainerResolve<GetAppLastFilesOperationTaskStateDelegate>()(containerApp, e=>throw new UnpredictedException(e), null);

                // True if any of the three stored states (install, update or repair) carries an
                // error. Only then can the previous update progress be reused.
                containerHasAppLastFilesOperationTaskFailed =
                    (appLastFilesOperationTaskState is
                    {
                        AppLastInstallTaskState:
                        {
                            Error: not null
                        } 
                    }) ||
                    (appLastFilesOperationTaskState is
                    {
                        AppLastUpdateTaskState:
                        {
                            Error: not null
                        } 
                    }) ||
                    (appLastFilesOperationTaskState is
                    {
                        AppLastRepairTaskState:
                        {
                            Error: not null
                        } 
                    });

                containerAppLastUpdateTaskState = appLastFilesOperationTaskState?.AppLastUpdateTaskState;

                containerAppLastUpdateTaskStateProgress = containerAppLastUpdateTaskState?.Progress;
                
                // Progress starts from the previous update's progress only after a failure, so a
                // host sees the resumed position before the first new tick arrives.
                containerAppUpdateTaskState = new AppUpdateTaskState
                {
                    Id = ++_containerAppTasksState.LastAppTaskId,
                    Status = AppUpdateTaskStatus.Initializing,
                    CancellationTokenSource = new CancellationTokenSource(),
                    Progress = containerHasAppLastFilesOperationTaskFailed ? containerAppLastUpdateTaskStateProgress : null
                };

                // The task is registered before the worker is queued, so a host can find it by id
                // even while its status is still Initializing.
                _containerAppTasksState.AppUpdateTasks.Add(containerAppUpdateTaskState);

                // These delegates are resolved here, on the calling thread, and then captured by
                // the worker closure.
                containerSetAppLastFilesOperationTaskState=libpkappsNetContext.ContainerResolve<SetAppLastFilesOperationTaskStateDelegate>();
                containerWriteAppMetaDataCache=libpkappsNetContext.ContainerResolve<WriteAppMetaDataCacheDelegate>();
            }

            // The worker owns everything captured above; the rest of this method only builds the
            // result.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                AppFilesOperationTaskProgress? containerAppLastFilesOperationTaskProgress = null;
                try
                {

                    var updateAppDelegate=libpkappsNetContext.ContainerResolve<UpdateAppDelegate>();

                    bool retry;
                    // Each pass calls the update once. A normal return breaks out, and only
                    // AppRemoteVersionNotFound leads to another pass; any other exception leaves
                    // the loop and reaches the outer catches.
                    do
                    {
                        retry=false;

                        try
                        {
                            updateAppDelegate(
                                containerApp,
                                containerAppRemote,
                                containerAppTargetVersionId,
                                containerAppLicenseKey,
                                containerAppPassword,
                                AppValidationMode.FileSystem,
                                updateAppProgress =>
                                {
                                    // The status changes from Initializing (or from the waiting
                                    // state) to Processing only once the first progress report
                                    // arrives.
                                    containerAppUpdateTaskState.Status = AppUpdateTaskStatus.Processing;

                                    var newProgress = new AppFilesOperationTaskProgress(
                                        packagesProcessedBytesCount: updateAppProgress.PackagesProcessedBytesCount,
                                        packagesTotalBytesCount: updateAppProgress.PackagesTotalBytesCount,
                                        packagesProcessedBytesCountPerSecond: updateAppProgress.PackagesProcessedBytesCountPerSecond,
                                        filesProcessedBytesCount: updateAppProgress.FilesProcessedBytesCount,
                                        filesTotalBytesCount: updateAppProgress.FilesTotalBytesCount,
                                        filesProcessedBytesCountPerSecond: updateAppProgress.FilesProcessedBytesCountPerSecond);

                                    // When the previous update failed for this same version, the
                                    // old processed count is added to both the new processed and
                                    // the new total counts. For example, an earlier 300 bytes with
                                    // a new report of 100 of 700 is shown as 400 of 1000.
                                    if (containerAppLastUpdateTaskStateProgress != null && containerHasAppLastFilesOperationTaskFailed &&
                                        containerAppLastUpdateTaskState != null && containerAppLastUpdateTaskState?.VersionId ==
                                        containerAppTargetVersionId)
                                    {
                                        newProgress = newProgress.ModifyPackagesProcessedBytesCount(
                                            new BytesCount((long)(newProgress.PackagesProcessedBytesCount+
                                            containerAppLastUpdateTaskStateProgress.Value.PackagesProcessedBytesCount)));
                                        newProgress = newProgress.ModifyPackagesTotalBytesCount(
                                            new BytesCount((long)(newProgress.PackagesTotalBytesCount+
                                            containerAppLastUpdateTaskStateProgress.Value.PackagesProcessedBytesCount)));
                                    }
                                    
                                    containerAppUpdateTaskState.Progress = newProgress;

                                    // The persisted processed count leaves out the bytes of the
                                    // file currently in progress (zero when that value is null).
                                    // For example, 500 bytes processed with 120 of them in the
                                    // current file stores 380.
                                    containerAppLastFilesOperationTaskProgress =
                                        newProgress.ModifyPackagesProcessedBytesCount(
                                            new BytesCount((long)newProgress.PackagesProcessedBytesCount -
                                            (updateAppProgress.PackagesCurrentFileProcessedBytesCount?.Value
                                            ?? 0L)));

                                    // The state is saved as Cancelled on every progress tick, so a
                                    // crash or kill mid-update still leaves a failed record with
                                    // usable progress. The finally block overwrites it with the
                                    // real error on a normal exit. Errors from saving are
                                    // swallowed so that progress reporting never breaks the
                                    // update.
                                    containerSetAppLastFilesOperationTaskState(containerApp,
                                        new AppLastFilesOperationTaskState(
                                            null,
                                            new AppLastUpdateTaskState(
                                                containerAppTargetVersionId,
                                                containerAppLastFilesOperationTaskProgress,
                                                AppUpdateTaskError.Cancelled),
                                            null), e => { }, e => { });

                                },
                                containerAppUpdateTaskState.CancellationTokenSource.Token,
                                e=>throw new UnpredictedException(e),
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null);
                            // Reached only when the update returned without throwing; the task
                            // error then stays null, which the finally block stores as success.
                            break;
                        }
                        catch (AppRemoteVersionNotFound)
                        {
                            // The host sees this status while the worker sleeps; cancellation is
                            // not checked during the 30-second sleep.
                            containerAppUpdateTaskState.Status = AppUpdateTaskStatus.WaitingForTargetVersionToBePublished;

                            // Every remote cache is dropped after the wait, so the next pass
                            // queries the remote again instead of reusing the result that reported
                            // the version as missing.
                            Thread.Sleep(TimeSpan.FromSeconds(30));
                                    
                            // Reset the remote cache, because we don't want to rely on old data.
                            containerAppRemote.InfoCache=null;
                            containerAppRemote.DiffInfoCache.Clear();
                            containerAppRemote.ContentInfoCache.Clear();
                            containerAppRemote.VersionDirsInfoCache.Clear();
                            containerAppRemote.VersionMetaInfoCache.Clear();
                            containerAppRemote.VersionFilesInfoCache.Clear();
                            containerAppRemote.VersionEntriesInfoCache.Clear();

                            retry=true;
                        }
                    } while (retry);

                }
                catch (UnauthorizedAccessToAppRootDir)
                {
                    // Each known failure maps to one task error value; the order matters only in
                    // that these specific types are tested before the general Exception catch.
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.UnauthorizedAccessToAppDir;
                }
                catch (InvalidAppAuthKey)
                {
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.InvalidAppAuthKey;
                }
                catch (ExpiredAppAuthKey)
                {
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.ExpiredAppAuthKey;
                }
                catch (AppLicenseKeyRequired)
                {
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.RequiredAppLicenseKey;
                }
                catch (InvalidAppLicenseKey)
                {
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.InvalidAppLicenseKey;
                }
                catch (BlockedAppLicenseKey)
                {
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.BlockedAppLicenseKey;
                }
                catch (InvalidAppPassword)
                {
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.InvalidAppPassword;
                }
                catch (OutOfAppRootDirFreeSpace)
                {
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.OutOfAppDirFreeSpace;
                }
                catch (OperationCanceledException)
                {
                    // Raised when the task's token is cancelled during the update; it is recorded
                    // like any other error, not as success.
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.Cancelled;
                }
                catch (FunctionFatalError e)
                {
                    // Fatal errors are also stored on the context before it is disposed in the
                    // finally block.
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.Fatal;
                    libpkappsNetContext.SetContainerFuncFatalError(e);
                }
                catch (Exception e)
                {
                    // Any other exception is wrapped in FunctionFatalError so that the context
                    // always receives that type.
                    containerAppUpdateTaskState.Error = AppUpdateTaskError.Fatal;
                    libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));
                }
                finally
                {
                    // Writing the final state must not replace the task's own outcome, so any
                    // failure here is ignored. The status is still set to Finished and the context
                    // is still disposed.
                    try
                    {
                        // The real outcome replaces the Cancelled placeholder. A null error marks
                        // success, so the next start will not resume from this progress.
                        containerSetAppLastFilesOperationTaskState(containerApp,
                            new AppLastFilesOperationTaskState(
                                null,
                                new AppLastUpdateTaskState(
                                    containerAppTargetVersionId,
                                    containerAppLastFilesOperationTaskProgress,
                                    containerAppUpdateTaskState.Error),
                                null), e => { }, e => { });
                        containerWriteAppMetaDataCache(containerApp, e => { });
                    }
                    catch
                    {
                    }

                    // Finished is set only after the state has been persisted. A host that sees
                    // Finished can therefore rely on the stored last state.
                    containerAppUpdateTaskState.Status = AppUpdateTaskStatus.Finished;

                    libpkappsNetContext.Dispose();
                }
            });

            // Assigned only when queueing succeeded; the catch paths below return before reaching
            // it.
            result = new StartTalteNoAppUpdateTaskResult
            {
                talteNoAppUpdateTaskId = containerAppUpdateTaskState.Id
            };
        }
        catch (AppRootDirDoesNotExist)
        {
            // Here the context was never handed to a worker, so each failure path disposes it
            // itself.
            libpkappsNetContext.Dispose();

            return "talteno_app_dir_does_not_exist";
        }
        catch (UnauthorizedAccessToAppRootDir)
        {
            libpkappsNetContext.Dispose();

            return "unauthorized_access_to_talteno_app_dir";
        }
        catch (AppNeedsRepair)
        {
            libpkappsNetContext.Dispose();

            return "talteno_app_needs_repair";
        }
        catch (FunctionFatalError e)
        {
            // The error is recorded on the context before disposal, matching how the worker
            // handles fatal errors.
            libpkappsNetContext.SetContainerFuncFatalError(e);
            libpkappsNetContext.Dispose();
            return "fatal_error";
        }
        catch (Exception e)
        {
            libpkappsNetContext.SetContainerFuncFatalError(new FunctionFatalError(e));
            libpkappsNetContext.Dispose();
            return "fatal_error";
        }
        // Null signals success to the native caller.
        return null;
    } 
    
    private partial class _LibpkappsNetContext : IDisposable
    {
        /// <summary>
        /// Used in the log file name, so each context kind writes its own series of files.
        /// </summary>
        readonly string _libpkappsNetContextName;

        /// <summary>
        /// Stays null until a log file has been created; the writer below is the marker that
        /// creation succeeded.
        /// </summary>
        string _libpkappsNetLogFilePath;
        FileStream _libpkappsNetLogFileStream;
        GZipStream _libpkappsNetLogFileGzipStream;
        StreamWriter _libpkappsNetLogFileWriter;

        /// <summary>
        /// Source of every delegate the update flow resolves through ContainerResolve.
        /// </summary>
        readonly Autofac.IContainer _container;

        /// <summary>
        /// Filled through SetContainerFuncFatalError on fatal failures, both on the calling thread
        /// and in the worker.
        /// </summary>
        FunctionFatalError _containerFuncFatalError;

        /// <summary>
        /// Console failures are swallowed, so diagnostic output can never throw into the logging or
        /// update code.
        /// </summary>
        private void WriteToConsole(string text)
        {
            try
            {
                Console.WriteLine(text);
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Creates the writer once per context; a failed attempt leaves it null, so the next call
        /// tries again from the start.
        /// </summary>
        void CreateLibpkappsNetLogFileWriterIfMissing()
        {
            if (_libpkappsNetLogFileWriter != null)
            {
                return;
            }

            // Files are named libpkapps_ plus the context name, followed by a counter and .log.gz,
            // which matches the cleanup pattern below.
            var libpkappsNetLogFileName = "libpkapps" + "_" + _libpkappsNetContextName;
            var libpkappsNetLogFilePathWithoutExtension = System.IO.Path.Combine(LibpkappsNet._libpkappsNetLogsDirPath, libpkappsNetLogFileName);

            try
            {
                WriteToConsole("Clearing previous libpkapps.NET log files...");

                // If the logs directory does not exist yet this throws; the error is only printed
                // and the directory is created in the next step.
                var logFiles = new DirectoryInfo(_libpkappsNetLogsDirPath).GetFiles("libpkapps_*.log.gz");

                var now = DateTime.Now;

                // One day. Matching files last written more than a day ago are deleted, including
                // those from other context names.
                var ageLimit = new TimeSpan(1, 0, 0, 0);

                foreach (var logFile in logFiles)
                {
                    if ((now - logFile.LastWriteTime) > ageLimit)
                    {
                        File.Delete(logFile.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                WriteToConsole("Failed to clear libpkapps.NET log files.");
                WriteToConsole(e.ToString());
            }

            try
            {
                WriteToConsole("Creating libpkapps.NET log file...");

                Directory.CreateDirectory(LibpkappsNet._libpkappsNetLogsDirPath);

                // Counts up from 0 until an unused path is found, for example .0.log.gz, then
                // .1.log.gz if the first exists; earlier files are never overwritten.
                uint i = 0;

                do
                {
                    _libpkappsNetLogFilePath = $"{libpkappsNetLogFilePathWithoutExtension}.{i++}.log.gz";
                } while (File.Exists(_libpkappsNetLogFilePath));

                // The writer wraps a gzip stream over the file stream, so text written to it is
                // compressed as it is written.
                _libpkappsNetLogFileStream = new FileStream(_libpkappsNetLogFilePath, FileMode.Create);

                _libpkappsNetLogFileGzipStream = new GZipStream(_libpkappsNetLogFileStream, CompressionMode.Compress);

                _libpkappsNetLogFileWriter = new StreamWriter(_libpkappsNetLogFileGzipStream);

                WriteToConsole("libpkapps.NET log file created at " + _libpkappsNetLogFilePath);
            }
            catch (Exception e)
            {
                WriteToConsole("Failed to create libpkapps.NET log file.");
                WriteToConsole(e.ToString());
            }
        }
    }


    public class Program
    {
        public static void Main()
        {
            Console.WriteLine("This assembly is not meant to be run directly.");
            Console.WriteLine("Instead, please use the SampleHost process to load this assembly.");
        }
    }
    
    /// <summary>
    /// A new client is built on every call, and its release is tagged with the library version
    /// text.
    /// </summary>
    private static SentryClient _getLibpkappsNetSentryClient()
    {
        return new SentryClient(new SentryOptions
        {
            Dsn = new Dsn("https://SENTRY_PUBLIC_KEY@sentry.io/SENTRY_PROJECT_ID"),
            Environment = "development",
            Release = "libpkapps@" + _LibpkappsNetVersion.Text
        });
    }

    /// <summary>
    /// The URL is computed locally from the current UTC date and the log id, not returned by the
    /// server, so it assumes the upload lands under that day.
    /// </summary>
    private static string _predictLibpkappsNetUploadedLogUrl(string libpkappsNetUploadedLogGuid)
    {
        var utcNow = DateTime.UtcNow;

        // Year, then a two-digit month and a two-digit day, joined by underscores.
        var libpkappsNetLogDate = $"{utcNow.Year}_{utcNow.Month:D2}_{utcNow.Day:D2}";

        return $"https://app-logs.example/libpkapps/{libpkappsNetLogDate}/{libpkappsNetUploadedLogGuid}.201-log.gz";
    }

    /// <summary>
    /// Returns null on any failure, whether an exception or an unsuccessful PUT; otherwise it
    /// returns the computed URL.
    /// </summary>
    private static async Task<string> _uploadLibpkappsNetLogAsync(string libpkappsNetLogFilePath, string libpkappsNetLogGuid)
    {
        try
        {
            // The first step asks the logs service for a URL to which the log bytes are then PUT.
            var putUrl = await RequestPutUrl(libpkappsNetLogGuid, "libpkapps", _LibpkappsNetVersion.Text);
            // The file is read and compressed entirely in memory before sending.
            var logData = GetCompressedLog(libpkappsNetLogFilePath);

            // Only the status code of the PUT decides success; the response body is not read.
            var succeeded = await SendCompressedLog(putUrl, logData);

            if (!succeeded)
            {
                return null;
            }
            return _predictLibpkappsNetUploadedLogUrl(libpkappsNetLogGuid);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sends the bytes as the raw PUT body and reports whether the status was 2xx.
    /// </summary>
    private static async Task<bool> SendCompressedLog(string putUrl, byte[] compressedLog)
    {
        // Each call builds and disposes its own HttpClient.
        using var httpClient = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Put, new Uri(putUrl));

        using var byteArrayContent = new ByteArrayContent(compressedLog);
        request.Content = byteArrayContent; 
        using var response = await httpClient.SendAsync(request);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Copies the whole file through a SharpCompress gzip stream into memory and returns the bytes.
    /// </summary>
    private static byte[] GetCompressedLog(string path)
    {
        using var byteOutStream = new MemoryStream();
        // The inner block disposes the gzip stream before ToArray runs, so its final compressed
        // data has been written to the memory stream by the time the bytes are read.
        using (var outStream = new SharpCompress.Compressors.Deflate.GZipStream(byteOutStream, SharpCompress.Compressors.CompressionMode.Compress))
        using (var inStream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            inStream.CopyTo(outStream);
        }
        return byteOutStream.ToArray();
    }

    /// <summary>
    /// Posts the log metadata as JSON and returns the Url field of the JSON reply.
    /// </summary>
    private static async Task<string> RequestPutUrl(string guid, string appId, string appVersion)
    {
        // The request names the app and version, a fixed priority, the log id and gz compression,
        // matching how the bytes are compressed before upload.
        var content=JsonConvert.SerializeObject(new RequestPutUrlContent
        {
            AppId = appId,
            Version = appVersion,
            Priority = "201",
            Guid = guid,
            Compression = "gz"
        });

        using var httpClient = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri("https://logs-api.example/production/v1/request-put-url"));
        
        using var stringContent = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
        request.Content = stringContent; 
        using var response = await httpClient.SendAsync(request);

        // The body is read whatever the status code; an exception from reading or parsing
        // propagates to _uploadLibpkappsNetLogAsync, which returns null.
        var json = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<RequestPutUrlResponseData>(json).Url;
    }
}
