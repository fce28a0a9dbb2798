/*
 * Turns the package's current general options into what provider clients need: a base URL ending
 * in a slash, per-provider auth headers, and an HttpClient with the proxy and timeout applied.
 * Providers are looked up by name in two tables of getter functions. Each call therefore reads the
 * options as they stand at that moment, not as they were at construction. An unknown provider name
 * throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using IxteTor.SocksProxy;
using AIStudio.Options;
using AIStudio.Options.Core;

namespace AIStudio.Services.Core
{
    public class OptionsService : IOptionsService
    {
        private readonly AIStudioPackage _package;
        private readonly Dictionary<string, Func<GeneralOptions, string>> _apiBaseUrls;
        private readonly Dictionary<string, Func<GeneralOptions, Dictionary<string, string>>> _headers;

        public bool EnableLogging => _package.GeneralOptions.EnableLogging;
        public LogLevel LogLevel => _package.GeneralOptions.LogLevel;

        public OptionsService(AIStudioPackage package)
        {
            _package = package;

            // Keys compare case-insensitively, so "openai" finds the "OpenAI" entry.
            _apiBaseUrls = new Dictionary<string, Func<GeneralOptions, string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["OpenAI"] = options => options.OpenAIApiBaseUrl,
                ["Anthropic"] = options => options.AnthropicApiBaseUrl,
                ["Google"] = options => options.GoogleAIApiBaseUrl
            };

            // Each getter builds a new dictionary on every call, so a caller can add or change
            // entries without affecting later requests.
            _headers = new Dictionary<string, Func<GeneralOptions, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["OpenAI"] = options =>
                {
                    var headers = new Dictionary<string, string>
                    {
                        ["Authorization"] = $"Bearer {options.OpenAIApiKey}"
                    };
                    // The organization header is sent only when an ID is configured.
                    if (!string.IsNullOrEmpty(options.OpenAIOrganizationId))
                    {
                        headers["OpenAI-Organization"] = options.OpenAIOrganizationId;
                    }
                    return headers;
                },
                ["Anthropic"] = options => new Dictionary<string, string>
                {
                    ["x-api-key"] = options.AnthropicApiKey,
                    ["anthropic-version"] = options.AnthropicVersion
                },
                ["Google"] = options => new Dictionary<string, string>
                {
                    ["Authorization"] = options.GoogleAIApiKey ?? ""
                }
            };
        }

        public string GetApiBaseUrl(string provider)
        {
            if (!_apiBaseUrls.TryGetValue(provider, out var getter))
                throw new ArgumentException($"Unsupported provider: {provider}");

            var url = getter(_package.GeneralOptions);
            if (string.IsNullOrEmpty(url))
                throw new InvalidOperationException($"API base URL not configured for provider: {provider}");

            // 确保URL以斜杠结尾
            return url.TrimEnd('/') + "/";
        }

        public Dictionary<string, string> GetHeaders(string provider)
        {
            if (!_headers.TryGetValue(provider, out var getter))
                throw new ArgumentException($"Unsupported provider: {provider}");

            return getter(_package.GeneralOptions);
        }

        /// <summary>
        /// A new handler and client are built on every call, so the caller owns the result and must
        /// dispose it, and later option changes do not affect clients already created.
        /// </summary>
        public HttpClient CreateConfiguredHttpClient()
        {
            var handler = new HttpClientHandler();

            if (_package.GeneralOptions.ProxyType != ProxyType.None)
            {
                // SOCKS uses the SocksProxy handler extension with SOCKS5; every other non-None
                // proxy type falls through to a plain WebProxy with credentials.
                if (_package.GeneralOptions.ProxyType == ProxyType.SOCKS)
                {
                    handler.UseSocksProxy(
                        _package.GeneralOptions.ProxyHost,
                        _package.GeneralOptions.ProxyPort,
                        SocksWebProxy.SocksVersion.Socks5,
                        _package.GeneralOptions.ProxyUsername,
                        _package.GeneralOptions.ProxyPassword,
                        true);
                }
                else
                {
                    // HTTP 代理配置
                    handler.Proxy = new WebProxy(_package.GeneralOptions.ProxyHost, _package.GeneralOptions.ProxyPort)
                    {
                        Credentials = new NetworkCredential(
                            _package.GeneralOptions.ProxyUsername,
                            _package.GeneralOptions.ProxyPassword)
                    };
                }
            }

            // TimeoutSeconds must be positive, because HttpClient rejects a zero or negative
            // timeout with ArgumentOutOfRangeException.
            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(_package.GeneralOptions.TimeoutSeconds)
            };
        }
    }
}
