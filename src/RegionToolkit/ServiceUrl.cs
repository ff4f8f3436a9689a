using System;

namespace RegionToolkit
{
    /// <summary>
    /// Service address setting: when REGIONTOOLKIT_SERVICE_URL is set (e.g. http://127.0.0.1:5080),
    /// it replaces the scheme and host (and port) of every service URL; unset, the URL is used as given.
    /// </summary>
    public static class ServiceUrl
    {
        public const string Variable = "REGIONTOOLKIT_SERVICE_URL";

        public static string Resolve(string url)
        {
            var root = Environment.GetEnvironmentVariable(Variable);
            return string.IsNullOrWhiteSpace(root) ? url : root.Trim().TrimEnd('/') + new Uri(url).PathAndQuery;
        }
    }
}
