/*
 * Sends chat requests to an OpenAI-style chat completions endpoint, either returning the whole
 * reply or streaming it chunk by chunk. Both public calls log the request, delegate to one method
 * that builds and sends it, and log then rethrow any failure. The base URL, headers and HTTP
 * client come from the options service. Streamed bodies are parsed by the base class reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AIStudio.Models.AI;
using AIStudio.Services.AI.Core;
using AIStudio.Services.Core;
using Newtonsoft.Json;

namespace AIStudio.Services.AI.Providers
{
    public class OpenAIService : BaseAIService
    {
        private readonly HttpClient _httpClient;
        private const string _provider = "OpenAI";

        public OpenAIService(IOptionsService options, LogService logService)
            : base(logService, options)
        {
            // The client is built once per service instance and reused for every request.
            _httpClient = options.CreateConfiguredHttpClient();
        }

        public override async Task<string> ChatAsync(ChatRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                await LogRequestAsync(_provider, request);
                // The returned string is the first choice's message content, or null if the
                // response has none.
                return await SendRequestAsync(request, false, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                await LogErrorAsync(_provider, ex);
                throw;
            }
        }

        public override async Task StreamChatAsync(ChatRequest request, Action<string> onChunk, CancellationToken cancellationToken = default)
        {
            try
            {
                await LogRequestAsync(_provider, request);
                // The string result is always null on this path, so text reaches the caller only
                // through onChunk.
                await SendRequestAsync(request, true, onChunk, cancellationToken);
            }
            catch (Exception ex)
            {
                await LogErrorAsync(_provider, ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the JSON body, posts it, and then either reads the full reply or hands the open
        /// response to the stream reader. onChunk is used only when stream is true.
        /// </summary>
        private async Task<string> SendRequestAsync(ChatRequest request, bool stream, 
            Action<string> onChunk = null, CancellationToken cancellationToken = default)
        {
            // Role names are lower-cased, so "User" is sent as "user". Temperature, top_p and both
            // penalties come straight from GenerationConfig.
            var requestData = new Dictionary<string, object>
            {
                { "model", request.Model },
                { "messages", request.Messages.Select(m => new { role = m.Role.ToLower(), content = m.Content }) },
                { "temperature", request.GenerationConfig.Temperature },
                { "top_p", request.GenerationConfig.TopP },
                { "frequency_penalty", request.GenerationConfig.FrequencyPenalty },
                { "presence_penalty", request.GenerationConfig.PresencePenalty },
                { "stream", stream }
            };

            // Check if using OpenAI official API or third-party service
            var baseUrl = _options.GetApiBaseUrl(_provider);
            // For example, a base URL on the official OpenAI host with model "o1-mini" gets
            // max_completion_tokens. The same model on any other host gets max_tokens, and so does
            // "gpt-4o" on the official host.
            if (baseUrl.StartsWith("https://api.openai.com") && request.Model.StartsWith("o1"))
            {
                // OpenAI's o1 series models use max_completion_tokens
                requestData.Add("max_completion_tokens", request.GenerationConfig.MaxTokens);
            }
            else
            {
                // Compatible with other third-party API services, use max_tokens
                requestData.Add("max_tokens", request.GenerationConfig.MaxTokens);
            }

            // The path is appended with no separator, so the base URL must end with "/" to form a
            // valid address.
            var url = $"{baseUrl}chat/completions";
            var headers = _options.GetHeaders(_provider);
            var content = JsonConvert.SerializeObject(requestData);

            // Detailed logging records the URL, the headers and the body. The headers are copied
            // with sensitive values masked before anything is written.
            if (_logService.EnableLogging && _options.LogLevel == Options.LogLevel.Detailed)
            {
                // A header whose name contains "auth" or "key", in any case, is masked.
                // "Authorization" and "x-api-key" log as "***", while "Accept" logs its real
                // value. Only the logged copy changes.
                var loggedHeaders = headers.ToDictionary(h => h.Key,
                    h => h.Key.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0
                        || h.Key.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0 ? "***" : h.Value);
                await _logService.LogRequestAsync(_provider, url, 
                    JsonConvert.SerializeObject(loggedHeaders), 
                    content);
            }

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            foreach (var header in headers)
            {
                // Content headers such as Content-Type cannot go into the request header
                // collection, so the body's media type is set on the content instead.
                httpRequest.Headers.Add(header.Key, header.Value);
            }

            httpRequest.Content = new StringContent(content);
            httpRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            // When streaming, reading stops after the headers so the body can be consumed as it
            // arrives. Otherwise the whole body is buffered before this call returns.
            var response = await _httpClient.SendAsync(httpRequest, 
                stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, 
                cancellationToken);

            try
            {
                // On failure the error body is read and logged first, and then
                // EnsureSuccessStatusCode throws. Callers therefore get an HttpRequestException
                // only after the server's message is recorded.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    await _logService.LogErrorResponseAsync(_provider, 
                        $"{(int)response.StatusCode} {response.StatusCode}", 
                        errorContent);
                    response.EnsureSuccessStatusCode();
                }

                if (stream)
                {
                    await ProcessStreamResponse(response, onChunk, cancellationToken, request.Model);
                    return null;
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                // Log response
                await _logService.LogResponseAsync(_provider, 
                    $"{(int)response.StatusCode} {response.StatusCode}", 
                    responseContent);

                // Only choices[0].message.content is read. A missing or empty choices array yields
                // null rather than an exception.
                var result = JsonConvert.DeserializeAnonymousType(responseContent, 
                    new { choices = new[] { new { message = new { content = "" } } } });
                return result?.choices?.FirstOrDefault()?.message?.content;
            }
            finally
            {
                // The response is disposed on every path, including after streaming finishes and
                // when the status check throws.
                response.Dispose();
            }
        }

        /// <summary>
        /// Forwards to the shared reader, tagging log entries with this service's provider name.
        /// </summary>
        private async Task ProcessStreamResponse(HttpResponseMessage response, Action<string> onChunk, 
            CancellationToken cancellationToken, string model)
        {
            await ProcessStreamResponseAsync(response, onChunk, cancellationToken, _provider, model);
        }
    }
}
