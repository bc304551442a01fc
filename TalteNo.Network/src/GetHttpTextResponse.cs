/*
 * Builds a text response by fetching the full response through the injected
 * GetHttpResponseDelegate and decoding its body bytes with the encoding named in the response
 * charset. Callers get DelegateExecute, bound to one instance, through GetDelegate or the
 * container registration. DelegateExecute checks the arguments, runs Execute and sorts exceptions:
 * ConnectionFailure goes to the caller's handler, cancellation and FunctionFatalError are logged
 * and rethrown, and anything else is wrapped. The instance keeps only the delegates set in the
 * constructor and never changes them.
 */
using System;
using System.Linq;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using System.Text;
using Autofac;

namespace TalteNo.Network
{
    /// <summary>
    /// Fetches a full response through GetHttpResponseDelegate and decodes its body as text using
    /// the response charset.
    /// </summary>
    public class GetHttpTextResponse
    {
        private HttpTextResponse Execute(HttpRequestInfo requestInfo, Timeout? timeout)
        {
            // A null handler lets ConnectionFailure reach DelegateExecute, where the caller's own
            // handler is applied.
            var response = GetHttpResponse(requestInfo, timeout, null);
            // A charset name the runtime does not know makes GetEncoding throw ArgumentException.
            // That ends up wrapped in FunctionFatalError.
            var encoding = Encoding.GetEncoding((string) response.CharacterSet);
            // The whole body is held in memory as bytes and then as a string.
            var text = new Text(encoding.GetString(response.Body.ToArray()));

            return new HttpTextResponse(response.StatusCode, text);
        }

        /// <summary>
        /// Execute always calls this with a null handler, so no connection-failure handling happens
        /// below this class.
        /// </summary>
        public GetHttpResponseDelegate GetHttpResponse { get; }

        public LogDelegate Log { get; }
        public BeginLogRegionDelegate BeginLogRegion { get; }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetHttpTextResponse(
            GetHttpResponseDelegate getHttpResponse,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
        {
            // Every delegate is checked once here, so later calls use them without null checks.
            Assert.IsNotNull(getHttpResponse);
            Assert.IsNotNull(log);
            Assert.IsNotNull(beginLogRegion);
            Assert.IsNotNull(endLogRegion);

            GetHttpResponse = getHttpResponse;

            Log = log;
            BeginLogRegion = beginLogRegion;
            EndLogRegion = endLogRegion;
        }

        /// <summary>
        /// The exception policy matches GetHttpStreamedResponse. A handler result that is not an
        /// HttpTextResponse throws InvalidCastException out of the catch.
        /// </summary>
        private HttpTextResponse DelegateExecute(HttpRequestInfo requestInfo, Timeout? timeout,
            HandleExceptionAndReturnDelegate<ConnectionFailure> onConnectionFailure)
        {
            Arg.IsValid(requestInfo, nameof(requestInfo));
            Arg.IsValid(timeout, nameof(timeout));

            try
            {
                return Execute(requestInfo, timeout);
            }
            catch (ConnectionFailure exception)
            {
                // The bare throw rethrows the original ConnectionFailure with its stack trace, so
                // callers without a handler see the lower-level failure itself.
                if (onConnectionFailure == null)
                {
                    throw;
                }

                object value = onConnectionFailure(exception);

                if (value == null)
                {
                    // A handler that returns null yields default(HttpTextResponse) rather than an
                    // exception.
                    return default;
                }

                return (HttpTextResponse) value;
            }
            catch (OperationCanceledException)
            {
                // A cancellation from the inner request keeps its exception type so callers can
                // tell it apart from failures.
                LogInfo("GetHttpTextResponse has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError("GetHttpTextResponse failed due to other function failure.");
                throw;
            }
            catch (Exception exception)
            {
                // FunctionFatalError is caught by the clause above, so an inner fatal error is
                // never wrapped a second time.
                LogError("GetHttpTextResponse finished with fatal error.", exception);
                throw new FunctionFatalError(exception);
            }
        }

        public GetHttpTextResponseDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolve creates a new instance, resolves its four dependencies at that moment
            // and returns that instance's bound delegate.
            builder.Register<GetHttpTextResponseDelegate>(context => new GetHttpTextResponse(
                context.Resolve<GetHttpResponseDelegate>(),
                context.Resolve<LogDelegate>(),
                context.Resolve<BeginLogRegionDelegate>(),
                context.Resolve<EndLogRegionDelegate>()).GetDelegate());
        }

        private void LogTrace(string message, Exception exception = null)
        {
            Log(
                new LogMessage(
                    message,
                    LogMessageType.Trace,
                    exception));
        }

        /// <summary>
        /// Each log helper wraps the message and the optional exception in a LogMessage of one
        /// fixed type and passes it to the injected Log delegate.
        /// </summary>
        private void LogInfo(string message, Exception exception = null)
        {
            Log(
                new LogMessage(
                    message,
                    LogMessageType.Info,
                    exception));
        }

        private void LogWarning(string message, Exception exception = null)
        {
            Log(
                new LogMessage(
                    message,
                    LogMessageType.Warning,
                    exception));
        }

        private void LogError(string message, Exception exception = null)
        {
            Log(
                new LogMessage(
                    message,
                    LogMessageType.Error,
                    exception));
        }
    }
}
