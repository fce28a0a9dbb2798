/*
 * Gives per-provider base URLs and headers, a configured HttpClient, and whether and how verbosely
 * to log.
 */
using System.Collections.Generic;
using System.Net.Http;
using AIStudio.Options;

namespace AIStudio.Services.Core
{
    public interface IOptionsService
    {
        string GetApiBaseUrl(string provider);
        Dictionary<string, string> GetHeaders(string provider);
        HttpClient CreateConfiguredHttpClient();
        
        bool EnableLogging { get; }
        LogLevel LogLevel { get; }
    }
}
