/*
 * Gets an app's remote info and caches it on the AppRemote object, so later calls on the same
 * object do no network work. On a cache miss, GetRawValue polls the API until it gets a response,
 * and Execute maps the raw App model into AppRemoteInfo before storing it in InfoCache.
 * DelegateExecute is the entry point that GetDelegate hands out. It turns AppRemoteNotFound into a
 * handler result when a handler is given, logs cancellation, and wraps unexpected exceptions in
 * FunctionFatalError.
 */
using System;
using System.Threading;
using Autofac;
using JetBrains.Annotations;
using TalteNo.Api;
using TalteNo.Api.Models;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Network;

namespace TalteNo.Apps.Remote
{
    using App = TalteNo.Api.Models.App;

    public class GetAppRemoteInfo
    {
        /// <summary>
        /// InfoCache is written only after the whole mapping succeeds, so a failed fetch leaves it
        /// empty and the next call tries the API again.
        /// </summary>
        private AppRemoteInfo Execute(AppRemote appRemote, CancellationToken cancellationToken)
        {
            if (appRemote.InfoCache.HasValue)
            {
                return appRemote.InfoCache.Value;
            }

            App data = GetRawValue(appRemote.Secret, cancellationToken);

            // The download speed unit goes into Text unconditionally, so it must be present. The
            // display name and banner image are optional and get a null check instead.
            Assert.IsNotNull(data.PatcherDownloadSpeedUnit);
            // Several API values are normalised here. A LowestVersionWithDiff of 12 becomes
            // AppVersionId(12), while 0 or below becomes null. Banner dimensions X and Y are used
            // only when a banner image URL exists. A malformed URL makes the Uri constructor
            // throw, which DelegateExecute wraps as FunctionFatalError.
            var appRemoteInfo = new AppRemoteInfo(
                data.DisplayName != null ? new Text(data.DisplayName) : (Text?) null,
                data.UseKeys,
                data.UseToken,
                data.UsePassword,
                data.LowestVersionWithDiff > 0 ? new AppVersionId(data.LowestVersionWithDiff) : (AppVersionId?) null,
                new AppRemotePatcherInfo(
                    data.PatcherBannerImage != null ? new AppRemotePatcherBannerInfo(
                        new HttpAddress(new Uri(data.PatcherBannerImage)),
                        data.PatcherBannerImageDimensions.X,
                        data.PatcherBannerImageDimensions.Y) : (AppRemotePatcherBannerInfo?) null,
                    new Text(data.PatcherDownloadSpeedUnit),
                    data.PatcherWhitelabel));

            appRemote.InfoCache = appRemoteInfo;

            return appRemoteInfo;
        }

        [NotNull]
        private App GetRawValue([NotNull] AppSecret secret, CancellationToken cancellationToken)
        {
            App? result = null;
            // Retries connection failures a second apart, with a 15 second timeout per request and no
            // limit on attempts; only cancellation or a response error ends the loop early.
            while (!result.HasValue)
            {
                // Checked at the start of each attempt. A cancellation signalled during the
                // one-second wait also cuts that wait short, and the next pass then throws
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Each attempt gets a new 15-second timeout, so a slow request does not
                    // shorten the time allowed for the next one.
                    result = ApiConnection.GetApplicationInfo(secret, 
                        new TalteNo.Core.Timeout(TimeSpan.FromSeconds(15)), cancellationToken);
                }
                catch (ApiConnectionException)
                {
                    // ignored
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
                catch (ApiResponseException exception)
                {
                    // A 404 becomes AppRemoteNotFound; any other status code is rethrown.
                    if (exception.StatusCode == 404)
                    {
                        // Carries the secret so the handler in DelegateExecute can tell which app
                        // was missing.
                        throw new AppRemoteNotFound(secret);
                    }

                    throw;
                }
            }
            return result.Value;
        }

        public IApiConnection ApiConnection { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// All four dependencies are asserted non-null here; only ApiConnection and Log are called
        /// later in this class.
        /// </summary>
        public GetAppRemoteInfo(IApiConnection apiConnection, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(apiConnection);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            ApiConnection = apiConnection;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The cancellation token is not validated; only the AppRemote argument is checked, before
        /// the try.
        /// </summary>
        private AppRemoteInfo DelegateExecute([NotNull] AppRemote appRemote, CancellationToken cancellationToken, [CanBeNull] HandleExceptionAndReturnDelegate<AppRemoteNotFound> onAppRemoteNotFound = null)
        {
            Arg.IsNotNull(appRemote, nameof(appRemote));

            try
            {
                return Execute(appRemote, cancellationToken);
            }
            catch (AppRemoteNotFound exception)
            {
                if (onAppRemoteNotFound == null)
                {
                    throw;
                }
                // A handler may supply replacement info. If it returns null, the caller receives
                // the default value of AppRemoteInfo, because the return type is not nullable.
                var result = onAppRemoteNotFound(exception);
                if (result == null)
                {
                    return default(AppRemoteInfo);
                }
                return (AppRemoteInfo) result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the retry loop or the API call is logged and rethrown
                // unchanged.
                LogInfo("GetAppRemoteInfo has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppRemoteInfo failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Everything not matched above, including non-404 response errors and URI parse
                // failures, is logged with its exception and wrapped.
                LogError("GetAppRemoteInfo finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemoteInfoDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers the bound delegate, built with a resolved IApiConnection and the logging
            // delegates.
            builder.Register(context => new GetAppRemoteInfo(context.Resolve<IApiConnection>(), context.Resolve<LogDelegate>(), context.Resolve<BeginLogRegionDelegate>(), context.Resolve<EndLogRegionDelegate>()).GetDelegate());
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
