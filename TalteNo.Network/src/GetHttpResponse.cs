/*
 * Provides a delegate that downloads a complete HTTP response into memory. DelegateExecute
 * validates the request info and timeout, calls Execute to read the full body through the injected
 * streamed-response delegate, and maps its exceptions. RegisterInContainer makes the delegate
 * resolvable from an Autofac container.
 */
using TalteNo.Core;
using System;
using Autofac;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    /// <summary>
    /// Gets HTTP response from a web server.
    /// </summary>
    public partial class GetHttpResponse
    {
        /// <summary>
        /// Null dependencies fail these assertions. DelegateExecute checks its call arguments with
        /// Arg instead.
        /// </summary>
        public GetHttpResponse(
            GetHttpStreamedResponseDelegate getHttpStreamedResponse,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            Assert.IsNotNull(getHttpStreamedResponse);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetHttpStreamedResponse = getHttpStreamedResponse;
            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The argument checks run before the try, so their exceptions are neither logged nor
        /// wrapped.
        /// </summary>
        private HttpResponse DelegateExecute(HttpRequestInfo requestInfo, Timeout? timeout, HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure)
        {
	        Arg.IsValid(requestInfo, "requestInfo");
	        Arg.IsValid(timeout, "timeout");

            try {
	            return Execute(requestInfo, timeout);
            }
            catch (ConnectionFailure exception)
            {
                // With no handler, the ConnectionFailure propagates. With a handler, its result is
                // returned, and a null result becomes default(HttpResponse).
                if (onConnectionFailure == null)
                {
                    throw;
                }

                var result = onConnectionFailure(exception);
                if (result == null)
                {
                    return default(HttpResponse);
                }

                return (HttpResponse)result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged at info level and rethrown unchanged.
                LogInfo("GetHttpResponse has been cancelled.");
		        throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetHttpResponse failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is logged and wrapped, so a caller sees only
                // ConnectionFailure, cancellation or FunctionFatalError from inside Execute.
                LogError("GetHttpResponse finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

	    public GetHttpResponseDelegate GetDelegate()
	    {
		    return DelegateExecute;
	    }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // The lambda resolves the four dependencies and builds a new GetHttpResponse each time
            // the delegate is resolved, under Autofac's default per-dependency lifetime.
            builder.Register(c =>
            {
                var getHttpResponse = new GetHttpResponse(
                    c.Resolve<GetHttpStreamedResponseDelegate>(),
                    c.Resolve<LogDelegate>(),
                    c.Resolve<BeginLogRegionDelegate>(),
                    c.Resolve<EndLogRegionDelegate>());

                return getHttpResponse.GetDelegate();
            });
        }
	}
}
