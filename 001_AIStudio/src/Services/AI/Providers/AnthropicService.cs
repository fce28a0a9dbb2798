/*
 * Sends chat requests to the Anthropic messages endpoint, either waiting for the whole reply or
 * streaming text pieces to a callback. Both public entry points log the request, hand off to
 * SendRequestAsync, and on any exception log it and rethrow. SendRequestAsync builds the JSON
 * body, moving the system prompt into its own field, adds provider headers from the options
 * service and posts it. A buffered reply yields the text of the first content block. A streamed
 * reply is read line by line and each non-empty delta text is forwarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AIStudio.Models.AI;
using AIStudio.Options;
using AIStudio.Services.AI.Core;
using AIStudio.Services.Core;
using Newtonsoft.Json;

namespace AIStudio.Services.AI.Providers
{
    public class AnthropicService : BaseAIService
    {
        /// <summary>
        /// Created once per service instance from the options configuration and reused for every
        /// request.
        /// </summary>
        private readonly HttpClient _httpClient;
        private const string _provider = "Anthropic";

        public AnthropicService(IOptionsService options, LogService logService) : base(logService, options)
        {
            _httpClient = options.CreateConfiguredHttpClient();
        }

        public override async Task<string> ChatAsync(ChatRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                await LogRequestAsync(_provider, request);
                return await SendRequestAsync(request, false, null, cancellationToken);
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
                await SendRequestAsync(request, true, onChunk, cancellationToken);
            }
            catch (Exception ex)
            {
                await LogErrorAsync(_provider, ex);
                throw;
            }
        }

        private async Task<string> SendRequestAsync(ChatRequest request, bool stream, Action<string> onChunk = null, CancellationToken cancellationToken = default)
        {
            // Role matching ignores case. Only the first system message becomes the "system"
            // field, while the next line removes every system message from the list, so any
            // further system messages are not sent.
            var systemMessage = request.Messages.FirstOrDefault(m => m.Role.ToLower() == "system");
            var messages = request.Messages.Where(m => m.Role.ToLower() != "system");

            var requestData = new Dictionary<string, object>
            {
                ["model"] = request.Model,
                ["messages"] = messages.Select(m => new { role = m.Role, content = m.Content }),
                ["max_tokens"] = request.GenerationConfig.MaxTokens,
                ["temperature"] = request.GenerationConfig.Temperature,
                ["top_p"] = request.GenerationConfig.TopP,
                ["stream"] = stream
            };

            if (systemMessage != null)
            {
                requestData["system"] = systemMessage.Content;
            }

            var apiBaseUrl = _options.GetApiBaseUrl(_provider);
            // "messages" is appended with no separator added, so the configured base URL must
            // already end with one.
            var url = $"{apiBaseUrl}messages";
            var headers = _options.GetHeaders(_provider);
            var json = JsonConvert.SerializeObject(requestData);

            // Headers and body are written only when logging is enabled and the level is Detailed.
            if (_logService.EnableLogging && _options.LogLevel == LogLevel.Detailed)
            {
                await _logService.LogRequestAsync(_provider, url, JsonConvert.SerializeObject(headers), json);
            }

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            foreach (var header in headers)
            {
                httpRequest.Headers.Add(header.Key, header.Value);
            }
            httpRequest.Content = new StringContent(json);
            httpRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            // When streaming, ResponseHeadersRead returns as soon as headers arrive so the body
            // can be read as it comes in. Otherwise the full body is buffered first.
            using var response = await _httpClient.SendAsync(httpRequest, 
                stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, 
                cancellationToken);

            // The error body is logged before EnsureSuccessStatusCode throws, so the provider's
            // message is kept even though the caller sees only the status exception.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                await _logService.LogErrorResponseAsync(_provider, $"{(int)response.StatusCode} {response.StatusCode}", error);
                response.EnsureSuccessStatusCode();
            }

            if (stream)
            {
                await ProcessStreamResponse(response, onChunk, cancellationToken);
                // In streaming mode the text reaches the caller only through onChunk.
                return null;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            await _logService.LogResponseAsync(_provider, $"{(int)response.StatusCode} {response.StatusCode}", responseContent);
            
            // The template maps only content[].text and ignores other fields. An empty or missing
            // content array makes the method return null.
            var result = JsonConvert.DeserializeAnonymousType(responseContent, new { 
                content = new[] { new { text = "" } }
            });
            return result?.content?.FirstOrDefault()?.text;
        }

        private async Task ProcessStreamResponse(HttpResponseMessage response, Action<string> onChunk, CancellationToken cancellationToken)
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);

            // Cancellation ends the loop quietly instead of throwing, and the stream end is still
            // logged afterwards.
            while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync();
                if (string.IsNullOrEmpty(line) || line == "data: [DONE]") continue;

                // Lines without the "data: " prefix, such as event-name lines, are skipped. Events
                // with no delta text deserialize to null text and are skipped below.
                if (line.StartsWith("data: "))
                {
                    var json = line.Substring(6);
                    var anthropicResponse = JsonConvert.DeserializeAnonymousType(json, new
                    {
                        delta = new { text = "" }
                    });

                    var content = anthropicResponse?.delta?.text;
                    if (!string.IsNullOrEmpty(content))
                    {
                        await _logService.LogStreamChunkAsync(_provider, content);
                        onChunk(content);
                    }
                }
            }
            await _logService.LogStreamEndAsync(_provider);
        }
    }
}
