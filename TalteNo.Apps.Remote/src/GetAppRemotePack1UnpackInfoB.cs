/*
 * Fetches a package's meta text from a list of mirror addresses and hands it, with the unpack
 * password, to a second injected function that produces the unpack info. Callers reach this work
 * only through the delegate returned by GetDelegate, which validates arguments, runs Execute and
 * maps failures. The meta-text fetch is called with no auth-key handlers, so its InvalidAppAuthKey
 * and ExpiredAppAuthKey exceptions rise into this class, where the caller's own handlers decide
 * the outcome. Other failures are logged and surface as FunctionFatalError.
 */
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Network;
using System;

namespace TalteNo.Apps.Remote
{
    public class GetAppRemotePack1UnpackInfoB
    {
        /// <summary>
        /// The meta text must be fetched first because it is the input of the second step. Passing
        /// null for both handlers makes the fetch rethrow auth-key exceptions instead of returning
        /// a substitute text.
        /// </summary>
        private AppRemotePack1UnpackInfo Execute( ImmutableArray<HttpAddress> metaUrls, AppRemotePack1UnpackPassword password, Text? authHeaderValue, System.Threading.CancellationToken cancellationToken)
        {
            Text meta = GetAppRemotePackageMetaText.Invoke( metaUrls, authHeaderValue, cancellationToken, null, null);

            return GetAppRemotePack1UnpackInfoA.Invoke( meta, password);
        }

        public GetAppRemotePack1UnpackInfoADelegate GetAppRemotePack1UnpackInfoA {get;}
        public GetAppRemotePackageMetaTextDelegate GetAppRemotePackageMetaText {get;}
        public LogDelegate Log {get;}
        public BeginLogRegionDelegate BeginLogRegion {get;}
        public EndLogRegionDelegate EndLogRegion {get;}

        public GetAppRemotePack1UnpackInfoB(GetAppRemotePack1UnpackInfoADelegate getAppRemotePack1UnpackInfoA, GetAppRemotePackageMetaTextDelegate getAppRemotePackageMetaText, LogDelegate log, BeginLogRegionDelegate beginLogRegion, EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getAppRemotePack1UnpackInfoA);
            Assert.IsNotNull(getAppRemotePackageMetaText);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetAppRemotePack1UnpackInfoA = getAppRemotePack1UnpackInfoA;
            GetAppRemotePackageMetaText = getAppRemotePackageMetaText;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// Arguments are checked before the try, so an exception from those checks is not wrapped
        /// into FunctionFatalError by the catch clauses below.
        /// </summary>
        private AppRemotePack1UnpackInfo DelegateExecute( ImmutableArray<HttpAddress> metaUrls, AppRemotePack1UnpackPassword password, Text? authHeaderValue, System.Threading.CancellationToken cancellationToken, HandleExceptionAndReturnDelegate<InvalidAppAuthKey> onInvalidAppAuthKey, HandleExceptionAndReturnDelegate<ExpiredAppAuthKey> onExpiredAppAuthKey)
        {
            Arg.IsValid( metaUrls, nameof(metaUrls));
            Arg.IsValid( password, nameof(password));
            Arg.IsValid( authHeaderValue, nameof(authHeaderValue));


            try
            {
                return Execute( metaUrls, password, authHeaderValue, cancellationToken);
            }
            catch (InvalidAppAuthKey exception)
            {
                // With no handler the exception reaches the caller unchanged. With one, its
                // returned object becomes the result: null yields the type's default value and
                // anything else is cast. An exception from the handler or the cast propagates as
                // is, because the later catch clauses of this try do not see exceptions raised
                // inside a catch block.
                if (onInvalidAppAuthKey == null)
                {
                    throw;
                }

                object result = onInvalidAppAuthKey.Invoke(exception);
    
                if (result == null)
                {
                    
                        return default(AppRemotePack1UnpackInfo);
                    
                }

                return (AppRemotePack1UnpackInfo) result;
            }
            catch (ExpiredAppAuthKey exception)
            {
                // Same handling as the invalid-key case, using the expired-key handler.
                if (onExpiredAppAuthKey == null)
                {
                    throw;
                }

                object result = onExpiredAppAuthKey.Invoke(exception);
    
                if (result == null)
                {
                    
                        return default(AppRemotePack1UnpackInfo);
                    
                }

                return (AppRemotePack1UnpackInfo) result;
            }
            catch (OperationCanceledException)
            {
                // When the cancellation comes from the fetch, that function has already logged it,
                // so each layer adds its own Info entry.
                LogInfo("GetAppRemotePack1UnpackInfoB has been cancelled.");

                throw;
            }
            catch (FunctionFatalError)
            {
                // Inner functions already wrap their unexpected failures in FunctionFatalError, so
                // it is rethrown as is rather than wrapped a second time.
                LogError("GetAppRemotePack1UnpackInfoB failed due to other function failure.");
                
                throw;
            }
            catch (Exception exception)
            {
                // Any exception not already wrapped by an inner function is logged with its
                // details and then wrapped.
                LogError("GetAppRemotePack1UnpackInfoB finished with fatal error.", exception);

                throw new FunctionFatalError(exception);
            }
        }

        public GetAppRemotePack1UnpackInfoBDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(Autofac.ContainerBuilder builder)
        {
            // Registers a factory that builds a new instance from the resolved delegates and
            // exposes only its DelegateExecute as GetAppRemotePack1UnpackInfoBDelegate.
            builder.Register(context => new GetAppRemotePack1UnpackInfoB(
                    context.Resolve<GetAppRemotePack1UnpackInfoADelegate>(),
                    context.Resolve<GetAppRemotePackageMetaTextDelegate>(),
                    context.Resolve<LogDelegate>(),
                    context.Resolve<BeginLogRegionDelegate>(),
                    context.Resolve<EndLogRegionDelegate>())
                .GetDelegate());
        }


        /// <summary>
        /// Each helper wraps the message and optional exception in a LogMessage of a fixed level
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
