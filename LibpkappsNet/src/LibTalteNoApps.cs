/*
 * Exposes app-management operations (reading app info and versions from a remote API, reading the
 * installed version, locking files, starting, uninstalling and updating an app) in two forms: an
 * int-returning entry point that queues the work on the thread pool and hands back a handle, and a
 * Task-returning entry point that runs the same work and turns its error code into an exception.
 * Both forms share one private Base method per operation, which resolves a delegate or service
 * from an Autofac container held by the operation's context and maps the known exceptions to that
 * context's Error value. The nested ContainerContext builds that container from static settings
 * that must be set first through SetPlatformType and SetApiCallerId. It also writes a temporary
 * log file. When it is disposed after a fatal error, it uploads the log in gzip form and reports a
 * Sentry event. It then copies the log to a fixed per-platform path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json;
using TalteNo.Api;
using TalteNo.Api.Models;
using TalteNo.Apps;
using TalteNo.Apps.Remote;
using TalteNo.Apps.Updating;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using Sentry;
using SharpCompress.Compressors.Deflate;
using Path = TalteNo.Core.IO.Path;

/// <summary>
/// Static facade whose public members are the library's entry points; all shared state lives in
/// static fields, so every caller in the process sees the same handle table and settings.
/// </summary>
public static class LibTalteNoApps
{
    /// <summary>
    /// Counter behind handle ids; because RegisterNativeObject pre-increments it from 1, the first
    /// handle ever returned is 2 and the next is 3.
    /// </summary>
    private static int _nativeObjectCounter = 1;

    /// <summary>
    /// Maps handle ids returned by the int-returning entry points to their context objects; an
    /// entry stays here until UnregisterNativeObject removes it.
    /// </summary>
    private static readonly Dictionary<int, object> _nativeObjects = new Dictionary<int, object>();

    /// <summary>
    /// Value appended to the API caller string when a ContainerContext builds its API module; it
    /// must be non-null before any context is constructed, or the constructor throws.
    /// </summary>
    private static string _apiCallerId;

    /// <summary>
    /// Optional API endpoint; when null, the context keeps the default API connection settings and
    /// _apiCacheUrl is not read.
    /// </summary>
    private static string _apiUrl;

    private static string _apiCacheUrl;

    private static string _keysApiUrl;

    /// <summary>
    /// Nullable so that the ContainerContext constructor can tell "never set" apart from any real
    /// platform value and throw InvalidOperationException.
    /// </summary>
    private static LibTalteNoAppsPlatformType? _platformType;

    /// <summary>
    /// Runs once before the first use of the class, so the certificate callback is in place before
    /// any HTTP call made here.
    /// </summary>
    static LibTalteNoApps()
    {
        // Adds a process-wide ServicePointManager callback that accepts a server certificate only
        // when SslPolicyErrors is None.
        ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, errors) =>
            errors == System.Net.Security.SslPolicyErrors.None;
    }

    /// <summary>
    /// Handle-based form: returns at once with a handle id while the lookup runs on a pool thread;
    /// the caller fetches the context by id, waits until its IsExecuting is false, then reads
    /// Result or Error.
    /// </summary>
    public static int GetAppInfo([MarshalAs(UnmanagedType.LPStr)] string secret)
    {
        var context = new LibTalteNoAppsGetAppInfoContext();

        // The context is created before queuing so the same object is both filled in by the worker
        // and stored under the returned id.
        ThreadPool.QueueUserWorkItem(_ => BaseGetAppInfo(secret, context));

        return RegisterNativeObject(context);
    }

    /// <summary>
    /// Task form: runs the shared worker synchronously inside Task.Run and converts the context's
    /// Error into an exception, so callers never see the error enum.
    /// </summary>
    public static async Task<TalteNo.Api.Models.App> GetAppInfoAsync(string secret, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            using (var context = new LibTalteNoAppsGetAppInfoContext())
            {
                // Cancelling the token calls context.Cancel, which the worker observes through
                // context.CancellationTokenSource; the registration is disposed before Error is
                // read, so no cancel callback can run during the switch.
                using (cancellationToken.Register(() => context.Cancel()))
                {
                    BaseGetAppInfo(secret, context);
                }

                // Error still holding None means the worker finished without a mapped failure, so
                // Result is returned; any Error value not listed falls to
                // ArgumentOutOfRangeException.
                switch (context.Error)
                {
                    case LibTalteNoAppsGetAppInfoError.None:
                        return context.Result;
                    case LibTalteNoAppsGetAppInfoError.InternalError:
                        throw new LibTalteNoAppsInternalErrorException();
                    case LibTalteNoAppsGetAppInfoError.Cancelled:
                        throw new OperationCanceledException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Shared worker for both forms; it never throws, because every failure is written into
    /// context.Error, and the outer finally clears IsExecuting even when a catch block itself
    /// throws.
    /// </summary>
    private static void BaseGetAppInfo(string secret, LibTalteNoAppsGetAppInfoContext context)
    {
        try
        {
            try
            {
                // The API connection comes from the container built by the context's
                // ContainerContext, so the static API URLs in force when that context was built
                // decide which server is called.
                var apiConnection = context.ContainerContext.Resolve<IApiConnection>();

                // TempApiUtils.MakeApiCall supplies the timeout value to the lambda; the context's
                // token is passed through so context.Cancel can stop the request.
                TalteNo.Api.Models.App result =
                    TalteNo.Apps.Updating.TempApiUtils.MakeApiCall(timeout =>
                        apiConnection.GetApplicationInfo(secret, timeout, context.CancellationTokenSource.Token));

                context.Result = result;
            }
            catch (FunctionFatalError ex)
            {
                // Recording the error on the ContainerContext makes its Dispose upload the log and
                // send a Sentry event.
                context.ContainerContext.SetFunctionFatalError(ex);
                context.Error = LibTalteNoAppsGetAppInfoError.InternalError;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is kept apart from internal errors and is not recorded as fatal, so
                // it produces no log upload.
                context.Error = LibTalteNoAppsGetAppInfoError.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped in FunctionFatalError so it is reported the same
                // way as a fatal error raised by the called function.
                context.ContainerContext.SetFunctionFatalError(new FunctionFatalError(ex));
                context.Error = LibTalteNoAppsGetAppInfoError.InternalError;
            }
        }
        finally
        {
            // Handle callers poll this flag, so it must be cleared last, after Result or Error has
            // been set.
            context.IsExecuting = false;
        }
    }

    /// <summary>
    /// Handle-based form of the installed-version lookup; the worker stores -1 as the Result when
    /// no version is installed.
    /// </summary>
    public static int GetAppInstalledVersionId([MarshalAs(UnmanagedType.LPStr)] string path)
    {
        var context = new LibTalteNoAppsGetAppInstalledVersionIdContext();

        ThreadPool.QueueUserWorkItem(_ => BaseGetAppInstalledVersionId(path, context));

        return RegisterNativeObject(context);
    }

    /// <summary>
    /// Task form of the installed-version lookup; like its worker, it returns -1 rather than
    /// throwing when nothing is installed.
    /// </summary>
    public static async Task<int> GetAppInstalledVersionIdAsync(string path, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            using (var context = new LibTalteNoAppsGetAppInstalledVersionIdContext())
            {
                using (cancellationToken.Register(() => context.Cancel()))
                {
                    BaseGetAppInstalledVersionId(path, context);
                }

                switch (context.Error)
                {
                    case LibTalteNoAppsGetAppInstalledVersionIdError.None:
                        return context.Result;
                    case LibTalteNoAppsGetAppInstalledVersionIdError.InternalError:
                        throw new LibTalteNoAppsInternalErrorException();
                    case LibTalteNoAppsGetAppInstalledVersionIdError.Cancelled:
                        throw new OperationCanceledException();
                    case LibTalteNoAppsGetAppInstalledVersionIdError.UnauthorizedAccess:
                        throw new LibTalteNoAppsUnauthorizedAccessException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the installed version id of the app at path. Only FunctionFatalError,
    /// OperationCanceledException and UnauthorizedAccess are mapped to Error here; other exception
    /// types leave this method once the finally has run.
    /// </summary>
    private static void BaseGetAppInstalledVersionId(string path,
        LibTalteNoAppsGetAppInstalledVersionIdContext context)
    {
        try
        {
            try
            {
                // The raw string is wrapped in the library Path type, and the App is built from
                // it; no file is touched until the resolved delegate runs.
                var libPath = new Path(path);
                var app = new TalteNo.Apps.App(libPath);

                var getAppInstalledVersionIdFunction = context.ContainerContext.Resolve<GetAppInstalledVersionIdDelegate>();

                TalteNo.Apps.AppVersionId? installedAppVersionId = getAppInstalledVersionIdFunction(app);

                // A null AppVersionId means nothing is installed and becomes -1; otherwise the
                // inner int is unwrapped, so a version id of 7 yields 7.
                context.Result = installedAppVersionId != null
                    ? installedAppVersionId.Value.Value
                    : -1;
            }
            catch (FunctionFatalError ex)
            {
                context.ContainerContext.SetFunctionFatalError(ex);
                context.Error = LibTalteNoAppsGetAppInstalledVersionIdError.InternalError;
            }
            catch (OperationCanceledException)
            {
                context.Error = LibTalteNoAppsGetAppInstalledVersionIdError.Cancelled;
            }
            catch (UnauthorizedAccess)
            {
                context.Error = LibTalteNoAppsGetAppInstalledVersionIdError.UnauthorizedAccess;
            }
        }
        finally
        {
            context.IsExecuting = false;
        }
    }

    /// <summary>
    /// Handle-based form of the latest-version query against the remote API for the app identified
    /// by secret.
    /// </summary>
    public static int GetAppLatestVersionId([MarshalAs(UnmanagedType.LPStr)] string secret)
    {
        var context = new LibTalteNoAppsGetAppLatestVersionIdContext();

        ThreadPool.QueueUserWorkItem(_ => BaseGetAppLatestVersionId(secret, context));

        return RegisterNativeObject(context);
    }

    /// <summary>
    /// Task form of the latest-version query; returns the plain int id of the newest version.
    /// </summary>
    public static async Task<int> GetAppLatestVersionIdAsync(string secret, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            using (var context = new LibTalteNoAppsGetAppLatestVersionIdContext())
            {
                using (cancellationToken.Register(() => context.Cancel()))
                {
                    BaseGetAppLatestVersionId(secret, context);
                }

                switch (context.Error)
                {
                    case LibTalteNoAppsGetAppLatestVersionIdError.None:
                        return context.Result;
                    case LibTalteNoAppsGetAppLatestVersionIdError.InternalError:
                        throw new LibTalteNoAppsInternalErrorException();
                    case LibTalteNoAppsGetAppLatestVersionIdError.Cancelled:
                        throw new OperationCanceledException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Worker for the latest-version query; it follows the same error mapping as BaseGetAppInfo,
    /// including wrapping unknown exceptions as fatal.
    /// </summary>
    private static void BaseGetAppLatestVersionId(string secret, LibTalteNoAppsGetAppLatestVersionIdContext context)
    {
        try
        {
            try
            {
                var apiConnection = context.ContainerContext.Resolve<IApiConnection>();

                TalteNo.Api.Models.AppVersionId result =
                    TalteNo.Apps.Updating.TempApiUtils.MakeApiCall(timeout => apiConnection.GetAppLatestAppVersionId(secret, timeout,
                        context.CancellationTokenSource.Token));

                // Only the Id field of the API model is kept, so both forms expose a plain int.
                context.Result = result.Id;
            }
            catch (FunctionFatalError ex)
            {
                context.ContainerContext.SetFunctionFatalError(ex);
                context.Error = LibTalteNoAppsGetAppLatestVersionIdError.InternalError;
            }
            catch (OperationCanceledException)
            {
                context.Error = LibTalteNoAppsGetAppLatestVersionIdError.Cancelled;
            }
            catch (Exception ex)
            {
                context.ContainerContext.SetFunctionFatalError(new FunctionFatalError(ex));
                context.Error = LibTalteNoAppsGetAppLatestVersionIdError.InternalError;
            }
        }
        finally
        {
            context.IsExecuting = false;
        }
    }

    /// <summary>
    /// Handle-based form of the version-list query; Result holds an array once IsExecuting is
    /// false.
    /// </summary>
    public static int GetAppVersionList([MarshalAs(UnmanagedType.LPStr)] string secret)
    {
        var context = new LibTalteNoAppsGetAppVersionListContext();

        ThreadPool.QueueUserWorkItem(_ => BaseGetAppVersionList(secret, context));

        return RegisterNativeObject(context);
    }

    /// <summary>
    /// Task form of the version-list query; the returned array is the one built by the worker.
    /// </summary>
    public static async Task<AppVersion[]> GetAppVersionListAsync(string secret, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            using (var context = new LibTalteNoAppsGetAppVersionListContext())
            {
                using (cancellationToken.Register(() => context.Cancel()))
                {
                    BaseGetAppVersionList(secret, context);
                }

                switch (context.Error)
                {
                    case LibTalteNoAppsGetAppVersionListError.None:
                        return context.Result;
                    case LibTalteNoAppsGetAppVersionListError.InternalError:
                        throw new LibTalteNoAppsInternalErrorException();
                    case LibTalteNoAppsGetAppVersionListError.Cancelled:
                        throw new OperationCanceledException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Worker for the version-list query, with the same error mapping as the other API workers.
    /// </summary>
    private static void BaseGetAppVersionList(string secret, LibTalteNoAppsGetAppVersionListContext context)
    {
        try
        {
            try
            {
                var apiConnection = context.ContainerContext.Resolve<IApiConnection>();

                // The second argument to GetAppVersionList is passed as null here; ToArray copies
                // whatever sequence MakeApiCall returns into a fixed array for the context.
                AppVersion[] result =
                    TalteNo.Apps.Updating.TempApiUtils.MakeApiCall(timeout => apiConnection.GetAppVersionList(secret, null, timeout,
                        context.CancellationTokenSource.Token)).ToArray();

                context.Result = result;
            }
            catch (FunctionFatalError ex)
            {
                context.ContainerContext.SetFunctionFatalError(ex);
                context.Error = LibTalteNoAppsGetAppVersionListError.InternalError;
            }
            catch (OperationCanceledException)
            {
                context.Error = LibTalteNoAppsGetAppVersionListError.Cancelled;
            }
            catch (Exception ex)
            {
                context.ContainerContext.SetFunctionFatalError(new FunctionFatalError(ex));
                context.Error = LibTalteNoAppsGetAppVersionListError.InternalError;
            }
        }
        finally
        {
            context.IsExecuting = false;
        }
    }

    /// <summary>
    /// Handle-based form of taking a file lock; the lock object ends up in context.Result and stays
    /// held until the caller releases it.
    /// </summary>
    public static int GetFileLock([MarshalAs(UnmanagedType.LPStr)] string path)
    {
        var context = new LibTalteNoAppsGetFileLockContext();

        ThreadPool.QueueUserWorkItem(_ => BaseGetFileLock(path, context));

        return RegisterNativeObject(context);
    }

    /// <summary>
    /// Task form of taking a file lock; NotExistingFile and FileAlreadyInUse each get their own
    /// exception type so callers can tell a missing file from a busy one.
    /// </summary>
    public static async Task<LibTalteNoAppsFileLock> GetFileLockAsync(string path, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            using (var context = new LibTalteNoAppsGetFileLockContext())
            {
                using (cancellationToken.Register(() => context.Cancel()))
                {
                    BaseGetFileLock(path, context);
                }

                switch (context.Error)
                {
                    case LibTalteNoAppsGetFileLockError.None:
                        return context.Result;
                    case LibTalteNoAppsGetFileLockError.InternalError:
                        throw new LibTalteNoAppsInternalErrorException();
                    case LibTalteNoAppsGetFileLockError.Cancelled:
                        throw new OperationCanceledException();
                    case LibTalteNoAppsGetFileLockError.UnauthorizedAccess:
                        throw new LibTalteNoAppsUnauthorizedAccessException();
                    case LibTalteNoAppsGetFileLockError.NotExistingFile:
                        throw new LibTalteNoAppsNotExistingFileException();
                    case LibTalteNoAppsGetFileLockError.FileAlreadyInUse:
                        throw new LibTalteNoAppsFileAlreadyInUseException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Worker that takes the lock through the container's GetFileLockDelegate and maps
    /// missing-file, in-use and access errors to Error values.
    /// </summary>
    private static void BaseGetFileLock(string path, LibTalteNoAppsGetFileLockContext context)
    {
        try
        {
            try
            {
                var getFileLockFunction = context.ContainerContext.Resolve<GetFileLockDelegate>();

                // The delegate both opens and locks the file; the returned IFileLockDisposable is
                // what keeps the lock in place.
                IFileLockDisposable fileLock = getFileLockFunction(new Path(path));

                // The wrapper holds the IFileLockDisposable so the lock can be handed out through
                // either form.
                context.Result = new LibTalteNoAppsFileLock(fileLock);
            }
            catch (FunctionFatalError ex)
            {
                context.ContainerContext.SetFunctionFatalError(ex);
                context.Error = LibTalteNoAppsGetFileLockError.InternalError;
            }
            catch (OperationCanceledException)
            {
                context.Error = LibTalteNoAppsGetFileLockError.Cancelled;
            }
            catch (UnauthorizedAccess)
            {
                context.Error = LibTalteNoAppsGetFileLockError.UnauthorizedAccess;
            }
            catch (NotExistingFile)
            {
                context.Error = LibTalteNoAppsGetFileLockError.NotExistingFile;
            }
            catch (FileAlreadyInUse)
            {
                context.Error = LibTalteNoAppsGetFileLockError.FileAlreadyInUse;
            }
        }
        finally
        {
            context.IsExecuting = false;
        }
    }

    /// <summary>
    /// Builds the address where an uploaded log is expected to appear from the app id, today's UTC
    /// date and the guid, without asking the server.
    /// </summary>
    public static string GetLogUrlPrediction([MarshalAs(UnmanagedType.LPStr)] string guid, [MarshalAs(UnmanagedType.LPStr)] string appId)
    {
        var now = DateTime.UtcNow;

        // Month and day are padded to two digits, so the third day of the fourth month of a year
        // gives year_04_03.
        string nowDate = $"{now.Year}_{now.Month:D2}_{now.Day:D2}";

        // The "201" and "gz" parts of the file name mirror the Priority and Compression values
        // that RequestPutUrl sends.
        return $"https://logs.example/{appId}/{nowDate}/{guid}.201-log.gz";
    }

    /// <summary>
    /// Stores obj under a new id and returns it; ids only grow and are never reused within the
    /// process.
    /// </summary>
    internal static int RegisterNativeObject(object obj)
    {
        int id = ++_nativeObjectCounter;

        _nativeObjects[id] = obj;

        return id;
    }

    /// <summary>
    /// Casts the stored object to T; an unknown id throws KeyNotFoundException, and a wrong T
    /// throws InvalidCastException.
    /// </summary>
    internal static T GetNativeObject<T>(int id)
    {
        return (T) _nativeObjects[id];
    }

    /// <summary>
    /// Removing an id that is not present does nothing.
    /// </summary>
    public static void UnregisterNativeObject(int id)
    {
        _nativeObjects.Remove(id);
    }

    /// <summary>
    /// Uploads a log in three steps: ask the log service for a PUT URL, gzip the file, and PUT the
    /// bytes. It returns the predicted public URL on success or null on any failure.
    /// </summary>
    public static async Task<string> SendLogAsync(string path, string guid, string appId, string appVersion)
    {
        try
        {
            string putUrl = await RequestPutUrl(guid, appId, appVersion);
            byte[] compressedLog = GetCompressedLog(path);

            // A non-success status from the PUT yields null, and so does any exception thrown by
            // the steps below.
            if (!await SendCompressedLog(putUrl, compressedLog))
            {
                return null;
            }

            // The returned URL is computed locally from guid and appId, not read from any server
            // response.
            return GetLogUrlPrediction(guid, appId);
        }
        catch
        {
            // Every exception, including a missing file or a network error, is turned into null so
            // callers only need to check for null.
            return null;
        }
    }

    /// <summary>
    /// Sends the compressed bytes as the body of an HTTP PUT to the signed URL and reports only
    /// whether the status code was in the 2xx range.
    /// </summary>
    private static async Task<bool> SendCompressedLog(string putUrl, byte[] compressedLog)
    {
        using (var httpClient = new HttpClient())
        using (var request = new HttpRequestMessage(HttpMethod.Put, new Uri(putUrl)))
        using (var content = new ByteArrayContent(compressedLog))
        {
            request.Content = content;

            using (HttpResponseMessage response = await httpClient.SendAsync(request))
            {
                return response.IsSuccessStatusCode;
            }
        }
    }

    /// <summary>
    /// Reads the whole file at path and returns its gzip-compressed bytes, held in memory.
    /// </summary>
    private static byte[] GetCompressedLog(string path)
    {
        using (var outputStream = new MemoryStream())
        {
            // The GZipStream and the file stream are closed before ToArray is called, so the gzip
            // trailer has been written; MemoryStream.ToArray still works after the stream is
            // closed.
            using (var compressedStream = new GZipStream(outputStream, SharpCompress.Compressors.CompressionMode.Compress))
            using (var inputStream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read))
            {
                inputStream.CopyTo(compressedStream);
            }

            return outputStream.ToArray();
        }
    }

    /// <summary>
    /// POSTs a JSON request to the log service and returns the url field of the JSON reply, which
    /// SendCompressedLog uses as its PUT target.
    /// </summary>
    private static async Task<string> RequestPutUrl(string guid, string appId, string appVersion)
    {
        // Priority "201" and Compression "gz" match the suffix that GetLogUrlPrediction puts on
        // the file name.
        var content = new RequestPutUrlContent
        {
            AppId = appId,
            Version = appVersion,
            Priority = "201",
            Guid = guid,
            Compression = "gz"
        };

        string contentJson = JsonConvert.SerializeObject(content);

        using (var httpClient = new HttpClient())
        using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri("https://logs-api.example/production/v1/request-put-url")))
        using (var stringContent = new StringContent(contentJson, Encoding.UTF8, "application/json"))
        {
            request.Content = stringContent;

            using (HttpResponseMessage response = await httpClient.SendAsync(request))
            {
                string responseDataJson = await response.Content.ReadAsStringAsync();

                // The reply is read as JSON whatever its HTTP status; only its url field is used.
                var responseData = JsonConvert.DeserializeObject<RequestPutUrlResponseData>(responseDataJson);

                return responseData.Url;
            }
        }
    }

    /// <summary>
    /// Creates a new Sentry client for each report; the Release string carries the library's
    /// Version.Text.
    /// </summary>
    private static Sentry.SentryClient GetSentryClient()
    {
        return new Sentry.SentryClient(new Sentry.SentryOptions
        {
            Dsn = new Sentry.Dsn("https://SENTRY_PUBLIC_KEY@sentry.io/SENTRY_PROJECT_ID"),
            Environment = "development",
            Release = "libpkapps@" + Version.Text
        });
    }
    
    /// <summary>
    /// Read only when a ContainerContext is constructed, so changing it later does not affect
    /// contexts that already exist.
    /// </summary>
    public static void SetApiCallerId(string apiCallerId)
    {
        _apiCallerId = apiCallerId;
    }

    /// <summary>
    /// All three URLs are replaced together; passing null for apiUrl or keysApiUrl restores the
    /// matching default settings in contexts built afterwards.
    /// </summary>
    public static void SetApiUrls(string apiUrl, string apiCacheUrl, string keysApiUrl)
    {
        _apiUrl = apiUrl;
        _apiCacheUrl = apiCacheUrl;
        _keysApiUrl = keysApiUrl;
    }

    /// <summary>
    /// Must be called before the first context is built; it selects both the log path and the
    /// platform type handed to the core module.
    /// </summary>
    public static void SetPlatformType(LibTalteNoAppsPlatformType platformType)
    {
        _platformType = platformType;
    }
    
    /// <summary>
    /// Handle-based form of starting the app installed at path; Result holds the integer form of
    /// what the start delegate returns.
    /// </summary>
    public static int StartApp([MarshalAs(UnmanagedType.LPStr)] string path)
    {
        var context = new LibTalteNoAppsStartAppContext();

        ThreadPool.QueueUserWorkItem(_ => BaseStartApp(path, context));

        return RegisterNativeObject(context);
    }

    /// <summary>
    /// Task form of starting an app; it yields the same integer result as the handle form.
    /// </summary>
    public static async Task<int> StartAppAsync(string path, CancellationToken cancellationToken)
    {
        return await Task.Run(() =>
        {
            using (var context = new LibTalteNoAppsStartAppContext())
            {
                using (cancellationToken.Register(() => context.Cancel()))
                {
                    BaseStartApp(path, context);
                }

                switch (context.Error)
                {
                    case LibTalteNoAppsStartAppError.None:
                        return context.Result;
                    case LibTalteNoAppsStartAppError.InternalError:
                        throw new LibTalteNoAppsInternalErrorException();
                    case LibTalteNoAppsStartAppError.Cancelled:
                        throw new OperationCanceledException();
                    case LibTalteNoAppsStartAppError.UnauthorizedAccess:
                        throw new LibTalteNoAppsUnauthorizedAccessException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }, cancellationToken);
    }
    /// <summary>
    /// Worker for starting an app; like the other path-based workers, it maps only fatal, cancel
    /// and unauthorized-access exceptions.
    /// </summary>
    private static void BaseStartApp(string path, LibTalteNoAppsStartAppContext context)
    {
        try
        {
            try
            {
                var libPath = new Path(path);
                var app = new TalteNo.Apps.App(libPath);

                var startAppFunction = context.ContainerContext.Resolve<StartAppDelegate>();

                // The delegate's return value is cast to int so it can be passed out through the
                // int Result of both forms.
                context.Result = (int) startAppFunction(app);
            }
            catch (FunctionFatalError ex)
            {
                context.ContainerContext.SetFunctionFatalError(ex);
                context.Error = LibTalteNoAppsStartAppError.InternalError;
            }
            catch (OperationCanceledException)
            {
                context.Error = LibTalteNoAppsStartAppError.Cancelled;
            }
            catch (UnauthorizedAccess)
            {
                context.Error = LibTalteNoAppsStartAppError.UnauthorizedAccess;
            }
        }
        finally
        {
            context.IsExecuting = false;
        }
    }

    /// <summary>
    /// Handle-based form of uninstalling the app at path; Result is unused, so callers only check
    /// Error.
    /// </summary>
    public static int UninstallApp([MarshalAs(UnmanagedType.LPStr)] string path)
    {
        var context = new LibTalteNoAppsUninstallAppContext();

        ThreadPool.QueueUserWorkItem(_ => BaseUninstallApp(path, context));

        return RegisterNativeObject(context);
    }

    /// <summary>
    /// Task form of uninstalling an app; it completes with no value on success.
    /// </summary>
    public static async Task UninstallAppAsync(string path, CancellationToken cancellationToken)
    {
        await Task.Run(() =>
        {
            using (var context = new LibTalteNoAppsUninstallAppContext())
            {
                using (cancellationToken.Register(() => context.Cancel()))
                {
                    BaseUninstallApp(path, context);
                }

                switch (context.Error)
                {
                    case LibTalteNoAppsUninstallAppError.None:
                        return;
                    case LibTalteNoAppsUninstallAppError.InternalError:
                        throw new LibTalteNoAppsInternalErrorException();
                    case LibTalteNoAppsUninstallAppError.Cancelled:
                        throw new OperationCanceledException();
                    case LibTalteNoAppsUninstallAppError.UnauthorizedAccess:
                        throw new LibTalteNoAppsUnauthorizedAccessException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Worker for uninstalling an app; it resolves the uninstall delegate and maps the same three
    /// exception kinds as the other path-based workers.
    /// </summary>
    private static void BaseUninstallApp(string path, LibTalteNoAppsUninstallAppContext context)
    {
        try
        {
            try
            {
                var libPath = new Path(path);
                var app = new TalteNo.Apps.App(libPath);

                var uninstallAppFunction = context.ContainerContext.Resolve<UninstallAppDelegate>();

                uninstallAppFunction(app);
            }
            catch (FunctionFatalError ex)
            {
                context.ContainerContext.SetFunctionFatalError(ex);
                context.Error = LibTalteNoAppsUninstallAppError.InternalError;
            }
            catch (OperationCanceledException)
            {
                context.Error = LibTalteNoAppsUninstallAppError.Cancelled;
            }
            catch (UnauthorizedAccess)
            {
                context.Error = LibTalteNoAppsUninstallAppError.UnauthorizedAccess;
            }
        }
        finally
        {
            context.IsExecuting = false;
        }
    }

    /// <summary>
    /// Handle-based update to a specific version id; no progress callback is passed, so handle
    /// callers read context.Progress while IsExecuting is true.
    /// </summary>
    public static int UpdateApp([MarshalAs(UnmanagedType.LPStr)] string path, [MarshalAs(UnmanagedType.LPStr)] string secret,
        [MarshalAs(UnmanagedType.LPStr)] string licenseKey, int targetVersionId, bool repair)
    {
        return BaseUpdateApp(path, secret, licenseKey, targetVersionId, repair);
    }

    /// <summary>
    /// Task-based update to a specific version id; reportProgress may be null.
    /// </summary>
    public static async Task UpdateAppAsync(string path, string secret, string licenseKey, int targetVersionId, bool repair,
        Action<LibTalteNoAppsUpdateAppProgress> reportProgress, CancellationToken cancellationToken)
    {
        await BaseUpdateAppAsync(path, secret, licenseKey, targetVersionId, repair, reportProgress, cancellationToken);
    }

    /// <summary>
    /// Handle-based update to whatever version is newest; a null target id selects the
    /// UpdateAppLatestDelegate path.
    /// </summary>
    public static int UpdateAppLatest([MarshalAs(UnmanagedType.LPStr)] string path, [MarshalAs(UnmanagedType.LPStr)] string secret,
        [MarshalAs(UnmanagedType.LPStr)] string licenseKey, bool repair)
    {
        return BaseUpdateApp(path, secret, licenseKey, null, repair);
    }

    /// <summary>
    /// Task-based update to the newest version; reportProgress may be null.
    /// </summary>
    public static async Task UpdateAppLatestAsync(string path, string secret, string licenseKey, bool repair,
        Action<LibTalteNoAppsUpdateAppProgress> reportProgress, CancellationToken cancellationToken)
    {
        await BaseUpdateAppAsync(path, secret, licenseKey, null, repair, reportProgress, cancellationToken);
    }

    /// <summary>
    /// Queues the shared update worker with a null progress callback and returns the handle of its
    /// context.
    /// </summary>
    private static int BaseUpdateApp(string path, string secret, string licenseKey, int? targetVersionId, bool repair)
    {
        var context = new LibTalteNoAppsUpdateAppContext();

        ThreadPool.QueueUserWorkItem(_ => BaseUpdateApp(path, secret, licenseKey, targetVersionId, repair, context, null));

        return RegisterNativeObject(context);
    }

    private static async Task BaseUpdateAppAsync(string path, string secret, string licenseKey, int? targetVersionId,
        bool repair, Action<LibTalteNoAppsUpdateAppProgress> reportProgress, CancellationToken cancellationToken)
    {
        await Task.Run(() =>
        {
            using (var context = new LibTalteNoAppsUpdateAppContext())
            {
                using (cancellationToken.Register(() => context.Cancel()))
                {
                    // The progress lambda passes the whole Progress snapshot, not a delta, and
                    // checks reportProgress for null on each call.
                    BaseUpdateApp(path, secret, licenseKey, targetVersionId, repair, context, () => { if(reportProgress != null) { reportProgress(context.Progress); } });
                }

                // This switch covers every Error value that the shared worker can set, so each
                // failure surfaces as its own exception type.
                switch (context.Error)
                {
                    case LibTalteNoAppsUpdateAppError.None:
                        return;
                    case LibTalteNoAppsUpdateAppError.InternalError:
                        throw new LibTalteNoAppsInternalErrorException();
                    case LibTalteNoAppsUpdateAppError.Cancelled:
                        throw new OperationCanceledException();
                    case LibTalteNoAppsUpdateAppError.UnauthorizedAccess:
                        throw new LibTalteNoAppsUnauthorizedAccessException();
                    case LibTalteNoAppsUpdateAppError.OutOfFreeDiskSpace:
                        throw new LibTalteNoAppsOutOfFreeDiskSpaceException();
                    case LibTalteNoAppsUpdateAppError.AppLicenseKeyRequired:
                        throw new LibTalteNoAppsAppLicenseKeyRequiredException();
                    case LibTalteNoAppsUpdateAppError.BlockedAppLicenseKey:
                        throw new LibTalteNoAppsBlockedAppLicenseKeyException();
                    case LibTalteNoAppsUpdateAppError.InvalidAppLicenseKey:
                        throw new LibTalteNoAppsInvalidAppLicenseKeyException();
                    case LibTalteNoAppsUpdateAppError.AppRemoteNotFound:
                        throw new LibTalteNoAppsAppRemoteNotFoundException();
                    case LibTalteNoAppsUpdateAppError.AppRemoteVersionNotFound:
                        throw new LibTalteNoAppsAppRemoteVersionNotFoundException();
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Shared update worker: it builds the path, secret, optional license key and remote, then runs
    /// either the versioned or the latest update delegate with a progress callback and the
    /// context's token.
    /// </summary>
    private static void BaseUpdateApp(string path, string secret, string licenseKey, int? targetVersionId, bool repair,
        LibTalteNoAppsUpdateAppContext context, Action onProgressChanged)
    {
        try
        {
            try
            {
                var libPath = new Path(path);
                var libAppSecret = new AppSecret(secret);
                // A null licenseKey becomes a null AppLicenseKey, so the update runs without a
                // key; a missing required key surfaces as AppLicenseKeyRequired.
                var libAppLicenseKey = licenseKey != null ? new TalteNo.Apps.AppLicenseKey(licenseKey) : (TalteNo.Apps.AppLicenseKey?)null;

                var libApp = new TalteNo.Apps.App(libPath);
                var libAppRemote = new AppRemote(libAppSecret);

                // repair set to true selects AppValidationMode.Repair; otherwise Default is used.
                var validationMode = repair ? AppValidationMode.Repair : AppValidationMode.Default;
                
                // A value in targetVersionId pins the update to that version; null means the
                // newest remote version.
                if (targetVersionId.HasValue)
                {
                    var libAppVersionId = new TalteNo.Apps.AppVersionId(targetVersionId.Value);

                    var updateAppFunction = context.ContainerContext.Resolve<UpdateAppDelegate>();

                    updateAppFunction(libApp, libAppRemote, libAppVersionId, libAppLicenseKey, validationMode,
                        (progress) =>
                        {
                            // Progress is replaced with a new snapshot each time, so a reader
                            // always sees a matching InstalledBytes and TotalBytes pair.
                            context.Progress =
                                new LibTalteNoAppsUpdateAppProgress(progress.InstalledBytes, progress.TotalBytes);

                            // Exceptions from the caller's progress handler are discarded so that
                            // they cannot abort the update or change its Error.
                            try
                            {
                                onProgressChanged?.Invoke();
                            }
                            catch { }
                        },
                        context.CancellationTokenSource.Token);
                }
                else
                {
                    // Same as the pinned branch except for the delegate and the missing version
                    // id.
                    var updateAppLatestFunction = context.ContainerContext.Resolve<UpdateAppLatestDelegate>();

                    updateAppLatestFunction(libApp, libAppRemote, libAppLicenseKey, validationMode,
                        (progress) =>
                        {
                            context.Progress =
                                new LibTalteNoAppsUpdateAppProgress(progress.InstalledBytes, progress.TotalBytes);

                            try
                            {
                                onProgressChanged?.Invoke();
                            }
                            catch { }
                        },
                        context.CancellationTokenSource.Token);
                }
            }
            catch (FunctionFatalError ex)
            {
                // Each library exception type below maps to the Error value of the same name; only
                // the fatal and unexpected cases mark the context for log upload.
                context.ContainerContext.SetFunctionFatalError(ex);
                context.Error = LibTalteNoAppsUpdateAppError.InternalError;
            }
            catch (OperationCanceledException)
            {
                context.Error = LibTalteNoAppsUpdateAppError.Cancelled;
            }
            catch (UnauthorizedAccess)
            {
                context.Error = LibTalteNoAppsUpdateAppError.UnauthorizedAccess;
            }
            catch (BlockedAppLicenseKey)
            {
                context.Error = LibTalteNoAppsUpdateAppError.BlockedAppLicenseKey;
            }
            catch (InvalidAppLicenseKey)
            {
                context.Error = LibTalteNoAppsUpdateAppError.InvalidAppLicenseKey;
            }
            catch (AppLicenseKeyRequired)
            {
                context.Error = LibTalteNoAppsUpdateAppError.AppLicenseKeyRequired;
            }
            catch (OutOfFreeDiskSpace)
            {
                context.Error = LibTalteNoAppsUpdateAppError.OutOfFreeDiskSpace;
            }
            catch (AppRemoteNotFound)
            {
                context.Error = LibTalteNoAppsUpdateAppError.AppRemoteNotFound;
            }
            catch (AppRemoteVersionNotFound)
            {
                context.Error = LibTalteNoAppsUpdateAppError.AppRemoteVersionNotFound;
            }
            catch (Exception e)
            {
                // Unexpected exceptions are also printed to the console before being wrapped and
                // recorded as fatal.
                Console.WriteLine(e.ToString());
                context.ContainerContext.SetFunctionFatalError(new FunctionFatalError(e));
                context.Error = LibTalteNoAppsUpdateAppError.InternalError;
            }
        }
        finally
        {
            context.IsExecuting = false;
        }
    }

    /// <summary>
    /// Owns the Autofac container plus a temporary log file for one operation. It is built from the
    /// static settings, and on Dispose it copies the log to the per-platform path, uploading it
    /// first when a fatal error was recorded.
    /// </summary>
    internal class ContainerContext : IDisposable
    {
        /// <summary>
        /// Final per-platform log location; the temporary log is copied here on dispose,
        /// overwriting any earlier file of the same name.
        /// </summary>
        private readonly string _logPath;

        /// <summary>
        /// Temporary file that receives log lines during the operation; null when creating the log
        /// file failed before the temp name was obtained.
        /// </summary>
        private readonly string _tempLogPath;

        /// <summary>
        /// Null when the log file could not be opened or after disposal; WriteToLog then falls back
        /// to the console.
        /// </summary>
        private StreamWriter _logWriter;

        private readonly IContainer _container;
        
        /// <summary>
        /// Set by the workers when a fatal error occurs; a non-null value makes a managed Dispose
        /// upload the log and send a Sentry event.
        /// </summary>
        private FunctionFatalError _functionFatalError;

        /// <summary>
        /// Console errors are swallowed so that logging can never break an operation or disposal.
        /// </summary>
        public void WriteToConsole(string text)
        {
            try
            {
                Console.WriteLine(text);
            }
            catch {}
        }

        /// <summary>
        /// Writes to the temp log when it is open; otherwise, or if the write throws, the text goes
        /// to the console instead.
        /// </summary>
        private void WriteToLog(string text)
        {
            try
            {
                if (_logWriter == null)
                {
                    WriteToConsole(text);
                    return;
                }

                _logWriter.WriteLine(text);
            }
            catch
            {
                WriteToConsole(text);
            }
        }

        /// <summary>
        /// Checks that the static settings are present, picks the log path, opens the temp log, and
        /// builds the container from the core, network, API, librsync and app modules.
        /// </summary>
        public ContainerContext(string name)
        {
            WriteToConsole("Creating libpkapps " + name + " container context...");

            // Both checks run before anything is created, so a missing setting leaves no temp file
            // behind.
            if (_platformType == null)
            {
                throw new InvalidOperationException("Platform type is not set.");
            }

            if (_apiCallerId == null)
            {
                throw new InvalidOperationException("Api caller id is not set.");
            }

            TalteNo.Core.PlatformType platformType;

            // name becomes part of the file name, e.g. "update" gives
            // "TalteNo/libpkapps_update.log".
            string logName = "TalteNo/libpkapps_" + name + ".log";

            // An unknown enum value throws here, before any log file or container exists.
            switch (_platformType.Value)
            {
                case LibTalteNoAppsPlatformType.Linux32:
                    _logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), logName);
                    platformType = TalteNo.Core.PlatformType.Linux32;
                    break;
                case LibTalteNoAppsPlatformType.Linux64:
                    _logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), logName);
                    platformType = TalteNo.Core.PlatformType.Linux64;
                    break;
                case LibTalteNoAppsPlatformType.Osx64:
                    // On OSX the log goes under ~/Logs, e.g. ~/Logs/TalteNo/libpkapps_update.log.
                    _logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Logs/" + logName);
                    platformType = TalteNo.Core.PlatformType.OSX64;
                    break;
                case LibTalteNoAppsPlatformType.Win32:
                    // Appending "Low" to the LocalApplicationData path turns a folder ending in
                    // AppData\Local into AppData\LocalLow.
                    _logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low", logName);
                    platformType = TalteNo.Core.PlatformType.Win32;
                    break;
                case LibTalteNoAppsPlatformType.Win64:
                    _logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low", logName);
                    platformType = TalteNo.Core.PlatformType.Win64;
                    break;
                default:
                    throw new InvalidOperationException($"Invalid platform type - {(int) _platformType.Value}");
            }

            try
            {
                WriteToConsole("Creating libpkapps log file...");

                // GetTempFileName creates an empty file; it is deleted and then recreated by the
                // StreamWriter, which truncates because append is false.
                _tempLogPath = System.IO.Path.GetTempFileName();

                if (File.Exists(_tempLogPath))
                {
                    File.Delete(_tempLogPath);
                }

                _logWriter = new StreamWriter(_tempLogPath, false);

                WriteToConsole($"libpkapps log file created at {_tempLogPath}");
            }
            catch (Exception ex)
            {
                // A failure here is only reported; the context is still built and logs to the
                // console.
                WriteToConsole("Failed to create libpkapps log file.");
                WriteToConsole(ex.ToString());
            }

            // These locals are captured by the log delegates handed to the core module, so indent
            // and suppression state persist across calls for the life of this context.
            int logIndentLevel = 0;
            string logIndent = "";
            int disabledLogLevel = 0;
            bool disabledLog = false;

            // Rebuilds the indent as four spaces per level, so level 2 gives eight spaces.
            void updateLogIndent()
            {
                logIndent = "";
                for (int i = 0; i < logIndentLevel; i++)
                {
                    logIndent += "    ";
                }
            }

            // Each line starts with a round-trip ("o") local timestamp followed by the indent;
            // newlines inside a message are re-indented, and an attached exception is written as a
            // second entry.
            void log(TalteNo.Core.CSharp.LogMessage message)
            {
                if (disabledLog)
                {
                    return;
                }

                WriteToLog($"[{DateTime.Now.ToString("o")}]" + logIndent + message.Message.Replace("\n", "\n" + logIndent));

                if (message.Exception != null)
                {
                    WriteToLog($"[{DateTime.Now.ToString("o")}]" + logIndent + message.Exception.ToString().Replace("\n", "\n" + logIndent));
                }
            }

            // Regions nest; an enabled false region silences logging until it ends. For example,
            // begin(true) then begin(false) gives level 2 and one disabled region, so nothing is
            // written; end(false) brings the disabled count back to 0 and logging resumes at level
            // 1.
            void beginLogRegion(bool enabled)
            {
                ++logIndentLevel;
                if (!enabled)
                {
                    ++disabledLogLevel;
                }
                updateLogIndent();

                disabledLog = disabledLogLevel > 0;
            }

            // Must be called with the same enabled value as the matching begin, or the disabled
            // count drifts and logging stays off or comes back too early.
            void endLogRegion(bool enabled)
            {
                --logIndentLevel;
                if (!enabled)
                {
                    --disabledLogLevel;
                }
                updateLogIndent();

                disabledLog = disabledLogLevel > 0;
            }


            // The core module receives the platform type and the three log delegates; the other
            // modules are built on top of it.
            var coreModule = new TalteNo.Core.Properties.AssemblyModule(platformType, log, beginLogRegion, endLogRegion);
            var networkModule = new TalteNo.Network.Properties.AssemblyModule(coreModule);

            // Starts from the built-in defaults and replaces them only when an API URL was set.
            ApiConnectionSettings apiSettings = TalteNo.Api.Properties.AssemblyModule.DefaultApiConnectionSettings;

            if (_apiUrl != null)
            {
                var apiUri = new Uri(_apiUrl);
                var apiCacheUri = _apiCacheUrl != null ? new Uri(_apiCacheUrl) : null;

                // Host, port and scheme are taken from the URL; for an https URL with no port, Uri
                // reports 443, and Uri.UriSchemeHttps marks the connection as secure.
                var server = new ApiConnectionServer(apiUri.Host, apiUri.Port, apiUri.Scheme == Uri.UriSchemeHttps);

                var server2 = apiCacheUri != null ? new ApiConnectionServer(apiCacheUri.Host, apiCacheUri.Port, apiCacheUri.Scheme == Uri.UriSchemeHttps) : (ApiConnectionServer?) null;

                // The cache server, when present, becomes the only entry in the secondary list;
                // otherwise the list is empty.
                var server2Array = server2 != null ? new[] {server2.Value} : new ApiConnectionServer[0];

                apiSettings = new ApiConnectionSettings(server, server2Array.AsImmutable());
            }

            // The keys API gets no secondary servers when overridden.
            ApiConnectionSettings keysApiSettings = TalteNo.Api.Properties.AssemblyModule.DefaultKeysApiConnectionSettings;

            if (_keysApiUrl != null)
            {
                var keysApiUri = new Uri(_keysApiUrl);

                var server = new ApiConnectionServer(keysApiUri.Host, keysApiUri.Port, keysApiUri.Scheme == Uri.UriSchemeHttps);

                keysApiSettings = new ApiConnectionSettings(server, ImmutableArray<ApiConnectionServer>.Empty);
            }

            // The first argument combines Version.Text with the caller id after a semicolon, so a
            // caller id of X ends with ";X".
            var apiModule = new TalteNo.Api.Properties.AssemblyModule("libpkapps:" + Version.Text + ";" + _apiCallerId, apiSettings, keysApiSettings, coreModule, networkModule);
            var appsModule = new TalteNo.Apps.Properties.AssemblyModule(coreModule);
            var appsRemoteModule = new TalteNo.Apps.Remote.Properties.AssemblyModule(coreModule);
            var appsUpdatingModule = new TalteNo.Apps.Updating.Properties.AssemblyModule(coreModule, networkModule, appsModule, appsRemoteModule);
            var librsyncModule = new TalteNo.Librsync.Properties.AssemblyModule();

            // Registration order follows the module dependency order used when the modules were
            // constructed.
            var builder = new ContainerBuilder();

            builder.RegisterModule(coreModule);
            builder.RegisterModule(networkModule);
            builder.RegisterModule(apiModule);
            builder.RegisterModule(librsyncModule);
            builder.RegisterModule(appsModule);
            builder.RegisterModule(appsRemoteModule);
            builder.RegisterModule(appsUpdatingModule);

            _container = builder.Build();

            WriteToConsole($"libpkapps container {name} context successfuly created.");
        }

        /// <summary>
        /// Thin pass-through so the workers never touch the Autofac container directly.
        /// </summary>
        public T Resolve<T>()
        {
            return _container.Resolve<T>();
        }

        /// <summary>
        /// A later call replaces the earlier error, so only the last recorded one is reported.
        /// </summary>
        public void SetFunctionFatalError(FunctionFatalError functionFatalError)
        {
            _functionFatalError = functionFatalError;
        }

        /// <summary>
        /// Runs the full managed cleanup, including any error reporting, and suppresses the
        /// finalizer so it is not repeated.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path skips error reporting and only flushes, copies and deletes the log.
        /// </summary>
        ~ContainerContext()
        {
            Dispose(false);
        }

        /// <summary>
        /// All work is wrapped so that disposal never throws; each step has its own try so that one
        /// failing step leaves the rest to run.
        /// </summary>
        private void Dispose(bool disposing)
        {
            try
            {
                WriteToConsole("Disposing libpkapps container context...");

                // Flushing and closing the writer first ensures the temp file holds every line
                // before it is uploaded or copied.
                if (_logWriter != null)
                {
                    _logWriter.Flush();

                    _logWriter.Dispose();

                    _logWriter = null;
                }

                if (disposing)
                {
                    WriteToConsole("Managed disposing libpkapps container context...");

                    // Error reporting happens only on the managed path and only when a fatal error
                    // was recorded.
                    if (_functionFatalError != null)
                    {
                        string logUrl = null;

                        try
                        {
                            WriteToConsole("Sending libpkapps log...");

                            if (_tempLogPath == null || !File.Exists(_tempLogPath))
                            {
                                WriteToConsole("libpkapps log doesn't exist, it won't be sent.");
                                return;
                            }

                            // A fresh guid names the upload, and the app id and version identify
                            // this library; a null logUrl means the upload failed.
                            logUrl = SendLogAsync(_tempLogPath, Guid.NewGuid().ToString(), "libpkapps", Version.Text).Result;

                            WriteToConsole($"libpkapps log sent and has url at {logUrl}");
                        }
                        catch (Exception ex)
                        {
                            WriteToConsole("Failed to send libpkapps log.");
                            WriteToConsole(ex.ToString());
                        }

                        try
                        {
                            WriteToConsole("Sending libpkapps Sentry event...");
                            using (var client = GetSentryClient())
                            {
                                // The Sentry event is built from the exception wrapped inside the
                                // FunctionFatalError, and the log URL is attached only when the
                                // upload returned one.
                                var sentryEvent = new Sentry.SentryEvent(_functionFatalError.InnerException);

                                if (logUrl != null)
                                {
                                    sentryEvent.SetExtra("log_url", logUrl);
                                }

                                client.CaptureEvent(sentryEvent);
                            }
                            WriteToConsole("libpkapps Sentry event sent.");
                        }
                        catch (Exception ex)
                        {
                            WriteToConsole("Failed to send libpkapps Sentry event.");
                            WriteToConsole(ex.ToString());
                        }
                    }

                    WriteToConsole("libpkapps container context disposed.");
                }

                // The copy to _logPath happens on both dispose paths, so the last log of each name
                // remains after the temp file is deleted.
                try
                {
                    WriteToConsole("Overwriting libpkapps log file at " + _logPath);

                    if (_tempLogPath != null && File.Exists(_tempLogPath))
                    {
                        // GetDirectoryName of a path such as ".../TalteNo/libpkapps_x.log" gives
                        // the TalteNo folder, which may not exist yet on first use.
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_logPath));
                        // Overwrite is true, so an existing log of the same name is replaced.
                        File.Copy(_tempLogPath, _logPath, true);

                        WriteToConsole("libpkapps log file overwritten.");
                    }
                }
                catch (Exception ex)
                {
                    WriteToConsole("Failed to delete libpkapps log file.");
                    WriteToConsole(ex.ToString());
                }

                // Deleting the temp file comes after the upload and the copy, since both of them
                // read it.
                try
                {
                    WriteToConsole($"Deleting libpkapps log file that exists at {_tempLogPath}");
                    if (_tempLogPath != null && File.Exists(_tempLogPath))
                    {
                        File.Delete(_tempLogPath);

                        WriteToConsole("libpkapps log file deleted");
                    }
                }
                catch (Exception ex)
                {
                    WriteToConsole("Failed to delete libpkapps log file.");
                    WriteToConsole(ex.ToString());
                }

                WriteToConsole("libpkapps container context disposed.");
            }
            catch (Exception ex)
            {
                WriteToConsole("Disposing libpkapps container failed.");
                WriteToConsole(ex.ToString());
            }
        }
    }

    /// <summary>
    /// The entry point only prints that the assembly is meant to be loaded by a host process; it
    /// runs none of the operations.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            Console.WriteLine("This assembly is not meant to be run directly.");
            Console.WriteLine("Instead, please use the SampleHost process to load this assembly.");
        }
    }

    /// <summary>
    /// JSON body of the PUT-URL request; the attributes give the snake_case field names that the
    /// log service receives.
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
    /// Only the url field of the reply is read; other fields are ignored during deserialization.
    /// </summary>
    private struct RequestPutUrlResponseData
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// Version numbers used in the API caller string, the Sentry release and the log upload.
    /// </summary>
    public static class Version
    {
        public const int Major = 0;

        public const int Minor = 1;

        public const int Patch = 12;

        public const string Suffix = "-rc";

        /// <summary>
        /// Joined as major.minor.patch plus the suffix, which gives "0.1.12-rc".
        /// </summary>
        public static readonly string Text = $"{Major}.{Minor}.{Patch}{Suffix}";
    }
}
