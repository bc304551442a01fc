/*
 * Downloads a package's meta text over HTTP, retrying across a ring of mirror addresses until one
 * answers with a 2xx status. Execute builds an optional Authorization header and sends a GET with
 * a 15-second timeout through the injected GetHttpTextResponse. It turns 401 and 410 replies into
 * InvalidAppAuthKey and ExpiredAppAuthKey. DelegateExecute, exposed via GetDelegate, lets the
 * caller supply a handler for each of those two exceptions that returns a substitute text; without
 * one, the exception passes through. Unexpected failures are logged and wrapped in
 * FunctionFatalError.
 */
using Autofac;
using TalteNo.Network;
using System;
using System.Net;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using HttpRequestHeader = TalteNo.Network.HttpRequestHeader;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemotePackageMetaText
    {
        /// <summary>
        /// Tries the mirrors in turn until one returns a 2xx body. A ConnectionFailure or another
        /// non-2xx status moves to the next mirror a second later, wrapping round to the first
        /// after the last. The loop has no attempt limit and ends only on success, cancellation,
        /// or a non-connection exception.
        /// </summary>
        private Text Execute(ImmutableArray<HttpAddress> urls, Text? authHeaderValue, System.Threading.CancellationToken cancellationToken)
        {
            // Null means no mirror has yet answered with a 2xx status, and it is the only loop
            // condition.
            Text? result = null;

            int indexUrl = 0;
            while (result == null)
            {
                // This check runs at the top of each pass, so a token cancelled during the
                // one-second pause ends the loop here with OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Headers are rebuilt on every pass. The Authorization value is sent exactly
                    // as given, so any scheme prefix must already be part of authHeaderValue.
                    ImmutableArray<HttpRequestHeader> headers = ImmutableArray<HttpRequestHeader>.Empty;
                    if (authHeaderValue != null)
                    {
                        headers = new [] {new HttpRequestHeader(new Text("Authorization"), authHeaderValue.Value)}.AsImmutable();
                    }

                    // indexUrl stays in range because both retry paths wrap it back to 0 after the
                    // last mirror.
                    HttpTextResponse response = GetHttpTextResponse.Invoke(
                        new HttpRequestInfo(urls[indexUrl], HttpRequestMethod.Get, null, null, headers), new Timeout(TimeSpan.FromSeconds(15)), null);
                    
                    // The auth statuses are tested before the 2xx range and are not caught by the
                    // ConnectionFailure handler below, so a 401 or 410 from any mirror ends the
                    // loop at once instead of moving to the next mirror.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new InvalidAppAuthKey();
                    }
                    
                    if (response.StatusCode == HttpStatusCode.Gone)
                    {
                        throw new ExpiredAppAuthKey();
                    }
                    
                    // Any other non-2xx status leaves result null and repeats the loop against the
                    // next mirror.
                    if ((int) response.StatusCode >= 200 && (int) response.StatusCode <= 299)
                    {
                        result = response.Body;
                    }
                    else
                    {
                        // With three mirrors, a failure on index 2 gives (2 + 1) % 3 = 0, back to
                        // the first.
                        indexUrl = (indexUrl + 1) % urls.Length;
                        // WaitOne returns early when the token is cancelled. Its result is ignored
                        // because the check at the top of the loop then throws.
                        cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                    }
                }
                catch (ConnectionFailure connectionFailure)
                {
                    // Only ConnectionFailure is retried; any other exception from the request
                    // leaves Execute and is wrapped by DelegateExecute.
                    LogWarning("Failed to retrieve package meta text. Retrying...", connectionFailure);
                    
                    // Same wrap-around as the modulo on the status path, written as an increment
                    // and reset.
                    indexUrl++;
                    if (indexUrl >= urls.Length)
                    {
                        indexUrl = 0;
                    }

                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
            }
            // The loop ends normally only after result is set, so Value is present.
            return result.Value;
        }
        
        public GetHttpTextResponseDelegate GetHttpTextResponse {get;}
        public LogDelegate Log {get;}
        public BeginLogRegionDelegate BeginLogRegion {get;}
        public EndLogRegionDelegate EndLogRegion {get;}

        public GetAppRemotePackageMetaText(GetHttpTextResponseDelegate getHttpTextResponse, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getHttpTextResponse);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);
            
            GetHttpTextResponse = getHttpTextResponse;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Arguments are validated outside the try, so those checks are not turned into
        /// FunctionFatalError. GetAppRemotePack1UnpackInfoB calls this with both handlers null, so
        /// auth-key exceptions reach that class unchanged.
        /// </summary>
        private Text DelegateExecute( ImmutableArray<HttpAddress> urls, Text? authHeaderValue, System.Threading.CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsValid(urls, nameof(urls));
            Arg.IsValid(authHeaderValue, nameof(authHeaderValue));


            try
            {
                return Execute( urls, authHeaderValue, cancellationToken);
            }
            catch (InvalidAppAuthKey exception)
            {
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                // A non-null handler result is cast to Text and a null one becomes default(Text).
                // An exception from the handler or the cast propagates unwrapped, because sibling
                // catch clauses do not apply inside a catch block.
                object result = onInvalidAppAuthKey.Invoke(exception);
    
                if (result == null)
                {
                    
                        return default(Text);
                    
                }

                return (Text) result;
            }
            catch (ExpiredAppAuthKey exception)
            {
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                // Mirrors the invalid-key branch, using the expired-key handler.
                object result = onExpiredAppAuthKey.Invoke(exception);
    
                if (result == null)
                {
                    
                        return default(Text);
                    
                }

                return (Text) result;
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetAppRemotePackageMetaText has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetAppRemotePackageMetaText failed due to other function failure.");
                
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetAppRemotePackageMetaText finished with fatal error.", exception);

                // Once wrapped, an outer layer such as GetAppRemotePack1UnpackInfoB catches this
                // as FunctionFatalError and rethrows it without wrapping again.
                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemotePackageMetaTextDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // The factory builds a new instance from resolved delegates and registers its
            // DelegateExecute as GetAppRemotePackageMetaTextDelegate.
            builder.Register(context => new GetAppRemotePackageMetaText(
                    context.Resolve<GetHttpTextResponseDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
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
