namespace TalteNo.Api
{
    /// <summary>
    /// One API server: requests go to http(s)://Host:Port followed by BasePath (its trailing '/'
    /// dropped) and the request path.
    /// </summary>
    public struct ApiConnectionServer
    {
        public string Host { get; }

        public string BasePath { get; }

        public int Port { get; }

        public bool UseHttps { get; }

        public ApiConnectionServer(string host, string basePath, int port, bool useHttps)
        {
            Host = host;
            BasePath = basePath;
            Port = port;
            UseHttps = useHttps;
        }

        public override string ToString()
        {
            return (UseHttps ? "https" : "http") + "://" + Host + ":" + Port + BasePath;
        }
    }
}
