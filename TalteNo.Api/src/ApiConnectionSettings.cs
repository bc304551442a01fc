using TalteNo.Core.CSharp;

namespace TalteNo.Api
{
    /// <summary>
    /// The server a connection asks first and the cache servers, serving the same paths, that it
    /// asks in order when the ones before could not be reached.
    /// </summary>
    public struct ApiConnectionSettings
    {
        public ApiConnectionServer MainServer { get; }

        public ImmutableArray<ApiConnectionServer> CacheServers { get; }

        public ApiConnectionSettings(ApiConnectionServer mainServer, ImmutableArray<ApiConnectionServer> cacheServers)
        {
            MainServer = mainServer;
            CacheServers = cacheServers;
        }
    }
}
