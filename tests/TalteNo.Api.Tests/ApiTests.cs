using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Autofac;
using TalteNo.Core;
using TalteNo.Core.CSharp;
using TalteNo.Network.Tests;
using Xunit;
using Assert = Xunit.Assert;
using Timeout = TalteNo.Core.Timeout;

namespace TalteNo.Api.Tests
{
    public class ApiTests
    {
        private static readonly Timeout FiveSeconds = new Timeout(TimeSpan.FromSeconds(5));

        private string _lastPathAndQuery;
        private string _lastClientId;

        private Loopback Serve(int statusCode, string json)
        {
            return new Loopback(context =>
            {
                _lastPathAndQuery = context.Request.RawUrl;
                _lastClientId = context.Request.Headers["X-Client-Id"];
                var body = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
            });
        }

        private static ApiConnectionServer Server(string url)
        {
            var uri = new Uri(url);
            return new ApiConnectionServer(uri.Host, uri.LocalPath, uri.Port, false);
        }

        private static IContainer Container(string apiUrl, string keysUrl, params string[] cacheUrls)
        {
            var coreModule = new TalteNo.Core.Properties.AssemblyModule(PlatformType.Linux64);
            var networkModule = new TalteNo.Network.Properties.AssemblyModule(coreModule);
            var builder = new ContainerBuilder();
            builder.RegisterModule(new TalteNo.Api.Properties.AssemblyModule("client-1",
                new ApiConnectionSettings(Server(apiUrl), cacheUrls.Select(Server).AsImmutable()),
                new ApiConnectionSettings(Server(keysUrl), ImmutableArray<ApiConnectionServer>.Empty),
                coreModule, networkModule));
            return builder.Build();
        }

        private static string ClosedUrl() => "http://127.0.0.1:" + Loopback.FreePort() + "/";

        [Fact]
        public void UrlsCallSendsPathQueryAndClientIdAndReadsTheList()
        {
            using (var server = Serve(200, "[{\"url\":\"http://h/p\",\"metaUrl\":null,\"partSize\":100}]"))
            {
                var urls = Container(server.Url, ClosedUrl()).Resolve<IApiConnection>()
                    .GetAppVersionDiffUrls("a/b c", 3, null, "k&1", "p", FiveSeconds, CancellationToken.None);

                Assert.Equal("/apps/a%2Fb%20c/versions/3/diff_urls?key_secret=k%261&password=p", _lastPathAndQuery);
                Assert.Equal("client-1", _lastClientId);
                var url = Assert.Single(urls);
                Assert.Equal("http://h/p", url.Url);
                Assert.Null(url.MetaUrl);
                Assert.Equal(100, url.PartSize);
            }
        }

        [Fact]
        public void NestedJsonIsReadIntoModelsAndMissingListsAreEmpty()
        {
            const string json = "{\"actions\":[{\"ident\":\"a1\",\"triggers\":[{\"type\":\"post-install\"}]," +
                                "\"conditionLoopConfig\":{\"retryDialogTitle\":\"t\",\"retryDialogMessage\":\"m\"}," +
                                "\"condition\":{\"type\":\"or\",\"conditions\":[{\"type\":\"file-not-exist\",\"filePath\":\"f\"}]}," +
                                "\"steps\":[{\"type\":\"download-file\",\"fileUrls\":[\"u1\",\"u2\"],\"filePath\":\"d\"}]}," +
                                "{\"ident\":\"a2\",\"condition\":{\"type\":\"and\"}}]}";
            using (var server = Serve(200, json))
            {
                var actions = Container(server.Url, ClosedUrl()).Resolve<IApiConnection>()
                    .GetAppActions("s", FiveSeconds, CancellationToken.None).Actions;

                Assert.Equal("/apps/s/actions", _lastPathAndQuery);
                Assert.Equal(2, actions.Length);
                Assert.Equal("post-install", Assert.Single(actions[0].Triggers).Type);
                Assert.Equal("m", actions[0].ConditionLoopConfig.Value.RetryDialogMessage);
                Assert.Equal("f", Assert.Single(actions[0].Condition.Conditions).FilePath);
                Assert.Equal(new[] {"u1", "u2"}, actions[0].Steps[0].FileUrls);
                Assert.Null(actions[1].ConditionLoopConfig);
                Assert.Empty(actions[1].Condition.Conditions);
                Assert.Empty(actions[1].Steps);
            }
        }

        [Fact]
        public void StatusOutsideSuccessIsApiResponseException()
        {
            using (var server = Serve(410, "{\"keySecret\":\"x\"}"))
            {
                var exception = Assert.Throws<ApiResponseException>(() =>
                    Container(ClosedUrl(), server.Url).Resolve<IKeysApiConnection>()
                        .GetKeyInfo("KEY-1", "s", null, FiveSeconds, CancellationToken.None));

                Assert.Equal(410, exception.StatusCode);
                Assert.IsNotAssignableFrom<ApiConnectionException>(exception);
                Assert.Equal("/keys/KEY-1?app_secret=s", _lastPathAndQuery);
            }
        }

        [Fact]
        public void CacheServerAnswersWhenMainServerIsUnreachable()
        {
            using (var cache = Serve(200, "{\"jwt\":\"j\"}"))
            {
                var authentication = Container(ClosedUrl(), ClosedUrl(), cache.Url).Resolve<IApiConnection>()
                    .AuthenticateAppWithKey("s", "k", FiveSeconds, CancellationToken.None);

                Assert.Equal("j", authentication.Jwt);
                Assert.Equal("/apps/s/auth?key_secret=k", _lastPathAndQuery);
            }

            var connection = Container(ClosedUrl(), ClosedUrl(), ClosedUrl()).Resolve<IApiConnection>();
            Assert.Throws<ApiServerConnectionException>(() =>
                connection.GetApplicationInfo("s", FiveSeconds, CancellationToken.None));
        }

        [Fact]
        public void CancelledCallSendsNoRequest()
        {
            using (var server = Serve(200, "{}"))
            {
                Assert.Throws<OperationCanceledException>(() =>
                    Container(server.Url, ClosedUrl()).Resolve<IApiConnection>()
                        .GetApplicationInfo("s", FiveSeconds, new CancellationToken(true)));

                Assert.Null(_lastPathAndQuery);
            }
        }
    }
}
