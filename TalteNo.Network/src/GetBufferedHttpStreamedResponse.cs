/*
 * Provides a delegate that fetches an HTTP response through the injected streamed-response
 * delegate and returns it with its body wrapped in a background-buffered stream. The constructor
 * stores four injected delegates. The two factory methods pass those delegates on to the nested
 * response type and body-stream type. GetDelegate exposes DelegateExecute, which validates its
 * arguments, calls Execute and maps its exceptions. RegisterInContainer makes the delegate
 * resolvable from an Autofac container.
 */
using System;
using TalteNo.Core.IO;
using Autofac;
using TalteNo.Core.CSharp;
using TalteNo.Core;

namespace TalteNo.Network
{
    /// <summary>
    /// Gets HTTP streamed response from a web server.
    /// </summary>
    public partial class GetBufferedHttpStreamedResponse
    {
        public GetHttpStreamedResponseDelegate GetHttpStreamedResponse { get; }

        public LogDelegate Log { get; }

        public BeginLogRegionDelegate BeginLogRegion { get; }

        public EndLogRegionDelegate EndLogRegion { get; }

        /// <summary>
        /// Both factories pass the same injected delegates to the nested types, which use Log for
        /// their own messages.
        /// </summary>
        private BufferedHttpStreamedResponse NewBufferedHttpStreamedResponse(
            System.Net.HttpStatusCode statusCode,
            HttpResponseCharacterSet characterSet,
            IBufferedHttpResponseBodyStream bodyStream)
        {
            return new BufferedHttpStreamedResponse(
                statusCode, characterSet, bodyStream,
                GetHttpStreamedResponse,
                Log, BeginLogRegion, EndLogRegion);
        }

        private BufferedHttpResponseBodyStream NewBufferedHttpResponseBodyStream(
            IHttpResponseBodyStream sourceStream)
        {
            return new BufferedHttpResponseBodyStream(
                sourceStream,
                GetHttpStreamedResponse,
                Log, BeginLogRegion, EndLogRegion);
        }

        /// <summary>
        /// Null dependencies fail these assertions. DelegateExecute checks its call arguments with
        /// Arg instead.
        /// </summary>
        public GetBufferedHttpStreamedResponse(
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
        private IBufferedHttpStreamedResponseDisposable DelegateExecute(HttpRequestInfo requestInfo,
            Timeout? timeout,
            HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure)
        {
            Arg.IsValid(requestInfo, "requestInfo");
            Arg.IsValid(timeout, "timeout");

            try
            {
                return Execute(requestInfo, timeout);
            }
            catch (ConnectionFailure exception)
            {
                if (onConnectionFailure == null)
                {
                    throw;
                }

                // The handler's result is returned as the response. A null result passes through
                // the cast as null.
                return (IBufferedHttpStreamedResponseDisposable)onConnectionFailure(exception);
            }
            catch (OperationCanceledException)
            {
                LogInfo("GetBufferedHttpStreamedResponse has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetBufferedHttpStreamedResponse failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                LogError("GetBufferedHttpStreamedResponse finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetBufferedHttpStreamedResponseDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Registers a factory for the delegate type. The lambda resolves the four dependencies
            // and builds a new instance each time the delegate is resolved, under Autofac's
            // default per-dependency lifetime.
            builder.Register(c =>
            {
                var getBufferedHttpStreamedResponse = new GetBufferedHttpStreamedResponse(
                    c.Resolve<GetHttpStreamedResponseDelegate>(),
                    c.Resolve<LogDelegate>(),
                    c.Resolve<BeginLogRegionDelegate>(),
                    c.Resolve<EndLogRegionDelegate>());

                return getBufferedHttpStreamedResponse.GetDelegate();
            });
        }
    }
}
