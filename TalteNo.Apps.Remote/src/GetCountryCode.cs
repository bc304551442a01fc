/*
 * Looks up a country code by sending an HTTP GET to a fixed geolocation endpoint and reading the
 * "country" field of its JSON reply. Three expected failures each return null with a warning
 * instead of throwing: a connection failure, a JsonSerializationException, and a missing or null
 * country value. Any other exception goes to DelegateExecute, which logs it and wraps it in
 * FunctionFatalError, apart from cancellation and existing FunctionFatalError, which it rethrows.
 */
namespace TalteNo.Apps.Remote
{
    using Autofac;
    using Newtonsoft.Json;
    using System;
    using TalteNo.Core.CSharp;
    using TalteNo.Core;
    using TalteNo.Network;

    public class GetCountryCode
    {
        /// <summary>
        /// Newtonsoft ignores unmatched JSON members by default, so extra fields in the reply do
        /// not break deserialization; only "country" is bound.
        /// </summary>
        private struct Info
        {
            [JsonProperty("country")]
            public string Country;
        }

        public GetHttpTextResponseDelegate GetHttpTextResponse { get;  }
        public LogDelegate Log { get;  }
        public BeginLogRegionDelegate BeginLogRegion { get;  }
        public EndLogRegionDelegate EndLogRegion { get; }

        public GetCountryCode(
            GetHttpTextResponseDelegate getHttpTextResponse,
            LogDelegate log,
            BeginLogRegionDelegate beginLogRegion,
            EndLogRegionDelegate endLogRegion)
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

        private Text? Execute()
        {
            // Request with the GET method and no headers; the two middle arguments are passed as
            // null.
            var request = new HttpRequestInfo(new HttpAddress(new Uri("https://geo.example/v1/country")),
                HttpRequestMethod.Get, null, null, ImmutableArray<HttpRequestHeader>.Empty);

            HttpTextResponse textResponse;

            try
            {
                // Ten-second timeout. Only ConnectionFailure is turned into a null result; any
                // other exception from the HTTP delegate reaches DelegateExecute.
                textResponse = GetHttpTextResponse(request, new Timeout(TimeSpan.FromSeconds(10)), null);
            }
            catch (ConnectionFailure exception)
            {
                LogWarning("Unable to get country code due to connection failure.", exception);
                return null;
            }

            Info info;

            try
            {
                // Malformed JSON raises JsonReaderException, which is not a
                // JsonSerializationException. That error skips this catch and is wrapped in
                // FunctionFatalError by DelegateExecute.
                info = JsonConvert.DeserializeObject<Info>((string) textResponse.Body);
            }
            catch (JsonSerializationException exception)
            {
                LogWarning("Unable to deserialize country code.", exception);
                return null;
            }

            // Country stays null when the field is absent or explicitly null, since Info is a
            // struct with no other defaults.
            if (info.Country == null)
            {
                LogWarning($"Country code is null.");
                return null;
            }

            return new Text(info.Country);
        }

        /// <summary>
        /// There are no arguments to validate and no token to observe, so the cancellation clause
        /// only fires if a callee throws OperationCanceledException.
        /// </summary>
        private Text? DelegateExecute()
        {
            try
            {
                return Execute();
            }
            catch (OperationCanceledException)
            {
                LogInfo($"{nameof(GetCountryCode)} has been cancelled.");
                throw;
            }
            catch (FunctionFatalError)
            {
                LogError($"{nameof(GetCountryCode)} failed due to other function failure.");
                throw;
            }
            catch (Exception ex)
            {
                LogError($"{nameof(GetCountryCode)} finished with fatal error.", ex);
                throw new FunctionFatalError(ex);
            }
        }

        public GetCountryCodeDelegate GetDelegate()
        {
            return DelegateExecute;
        }

        public static void RegisterInContainer(ContainerBuilder builder)
        {
            // Each resolution creates a new instance with the container's HTTP, logging and region
            // delegates.
            builder.Register<GetCountryCodeDelegate>(context =>
                new GetCountryCode(
                        context.Resolve<GetHttpTextResponseDelegate>(),
                        context.Resolve<LogDelegate>(),
                        context.Resolve<BeginLogRegionDelegate>(),
                        context.Resolve<EndLogRegionDelegate>())
                    .GetDelegate());
        }

        #region Logger

        /// <summary>
        /// Each helper builds a LogMessage at one fixed level, with an optional exception, and
        /// passes it to Log.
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

        #endregion
    }
}
