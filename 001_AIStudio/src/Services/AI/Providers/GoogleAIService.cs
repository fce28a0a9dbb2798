/*
 * Sends chat requests to Google's generative language REST API and returns the reply text, either
 * whole or piece by piece through a callback. ChatAsync and StreamChatAsync log the request and
 * delegate to SendRequestAsync. If anything throws, they log the error and rethrow it.
 * SendRequestAsync splits out the system message, renames roles, builds the JSON body and a URL
 * that carries the key taken from the configured Authorization header, and posts it. A whole reply
 * is parsed for the first candidate's first part, while a streamed reply goes to
 * ProcessStreamResponse, which reads "data: " lines and passes each non-empty text to the
 * callback.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AIStudio.Models.AI;
using AIStudio.Options;
using AIStudio.Services.Core;
using Newtonsoft.Json;

namespace AIStudio.Services.AI.Providers
{
    public class GoogleAIService : Core.BaseAIService
    {
        /// <summary>
        /// Created once per service instance from the options and reused for every request this
        /// instance sends.
        /// </summary>
        private readonly HttpClient _httpClient;
        private const string _provider = "Google";

        public GoogleAIService(IOptionsService options, LogService logService) : base(logService, options)
        {
            _httpClient = options.CreateConfiguredHttpClient();
        }

        public override async Task<string> ChatAsync(ChatRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                await LogRequestAsync(_provider, request);
                // Passing false and no callback makes SendRequestAsync buffer the whole body and
                // return the parsed text, or null if the reply has no text part.
                return await SendRequestAsync(request, false, null, cancellationToken);
            }
            catch (Exception ex)
            {
                await LogErrorAsync(_provider, ex);
                throw;
            }
        }

        public override async Task StreamChatAsync(
            ChatRequest request,
            Action<string> onChunk,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await LogRequestAsync(_provider, request);
                // The streaming path returns null, so text reaches the caller only through
                // onChunk.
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
            // Only the first system message becomes systemInstruction, but every system message is
            // left out of contents.
            var systemMessage = request.Messages.FirstOrDefault(m => m.Role.ToLower() == "system");

            // Convert messages to Google's format, which names the assistant's role "model"
            var messages = request.Messages
                .Where(m => m.Role.ToLower() != "system")
                .Select(m => new 
                {
                    role = m.Role.ToLower() == "assistant" ? "model" : m.Role.ToLower(),
                    parts = new[] { new { text = m.Content } }
                })
                .ToArray();

            // Add system message if present
            var systemMessageFormatted = systemMessage != null ? 
                new { role = "user", parts = new[] { new { text = systemMessage.Content } } } : 
                null;

            // Newtonsoft includes null members by default, so systemInstruction is written as null
            // when no system message exists.
            var requestBody = new
            {
                contents = messages,
                systemInstruction = systemMessageFormatted,
                generationConfig = new
                {
                    temperature = request.GenerationConfig.Temperature,
                    topP = request.GenerationConfig.TopP,
                    maxOutputTokens = request.GenerationConfig.MaxTokens,
                    responseMimeType = "text/plain"
                }
            };

            var baseUrl = _options.GetApiBaseUrl(_provider);
            var model = request.Model ?? "gemini-1.5-pro"; // Use the model from request or default
            var headers = _options.GetHeaders(_provider);
            // The key is sent as a query parameter, so the Authorization header value is lifted
            // out and removed from the headers that are sent. With no such header, the default
            // pair has a null Value and the URL ends with an empty "key=".
            var authHeader = headers.FirstOrDefault(h => h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase));
            var apiKey = authHeader.Value;
            headers = headers.Where(h => !h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                           .ToDictionary(h => h.Key, h => h.Value);
            
            // baseUrl is joined directly, so it must end with a slash. For example, base "B/",
            // model "m" and stream true give "B/models/m:streamGenerateContent?key=K&alt=sse".
            var requestUrl = $"{baseUrl}models/{model}:{(stream ? "streamGenerateContent" : "generateContent")}?key={apiKey}";
            if (stream)
            {
                // ProcessStreamResponse only handles lines that start with "data: ", which this
                // parameter asks the server to send.
                requestUrl += "&alt=sse";
            }

            var jsonContent = JsonConvert.SerializeObject(requestBody);
            
            // Log request
            if (_logService.EnableLogging && _options.LogLevel == LogLevel.Detailed)
            {
                // The key is masked in the logged URL. The logged headers already lack
                // Authorization.
                var loggedUrl = string.IsNullOrEmpty(apiKey) ? requestUrl : requestUrl.Replace(apiKey, "***");
                await _logService.LogRequestAsync(_provider, loggedUrl, JsonConvert.SerializeObject(headers), jsonContent);
            }

            using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, requestUrl))
            {
                foreach (var header in headers)
                {
                    httpRequest.Headers.Add(header.Key, header.Value);
                }

                httpRequest.Content = new StringContent(jsonContent);
                httpRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                // For streaming, ResponseHeadersRead returns once headers arrive, so the body can
                // be read as it comes. Otherwise the whole body is buffered first.
                var response = await _httpClient.SendAsync(
                    httpRequest,
                    stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead,
                    cancellationToken);

                try
                {
                    // Log error for non-success status code
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is read and logged before EnsureSuccessStatusCode throws
                        // HttpRequestException, which the public methods then log again and
                        // rethrow. The finally block still disposes the response.
                        var errorContent = await response.Content.ReadAsStringAsync();
                        await _logService.LogErrorResponseAsync(_provider, 
                            $"{(int)response.StatusCode} {response.StatusCode}", errorContent);
                        response.EnsureSuccessStatusCode();
                    }
                    
                    if (stream)
                    {
                        await ProcessStreamResponse(response, onChunk, cancellationToken);
                        return null;
                    }
                    else
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        
                        // Log response
                        await _logService.LogResponseAsync(_provider, 
                            $"{(int)response.StatusCode} {response.StatusCode}", responseContent);
                        
                        // The anonymous template only sets the shape. Missing fields deserialize
                        // to null, so the null-conditional chain yields null for an empty
                        // candidates or parts array, and any parts after the first are ignored.
                        var result = JsonConvert.DeserializeAnonymousType(responseContent, new { 
                            candidates = new[] { 
                                new { 
                                    content = new { 
                                        parts = new[] { 
                                            new { text = "" } 
                                        } 
                                    } 
                                } 
                            } 
                        });
                        return result?.candidates?.FirstOrDefault()?.content?.parts?.FirstOrDefault()?.text;
                    }
                }
                finally
                {
                    response.Dispose();
                }
            }
        }

        private async Task ProcessStreamResponse(
            HttpResponseMessage response,
            Action<string> onChunk,
            CancellationToken cancellationToken)
        {
            using (var stream = await response.Content.ReadAsStreamAsync())
            using (var reader = new System.IO.StreamReader(stream))
            {
                // Cancellation ends the loop quietly rather than throwing, and the stream-end log
                // still runs. The token is only checked between lines, not passed to
                // ReadLineAsync.
                while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync();
                    // Blank separator lines between events and a "[DONE]" marker carry no text, so
                    // they are skipped.
                    if (string.IsNullOrEmpty(line) || line == "data: [DONE]")
                        continue;

                    if (line.StartsWith("data: "))
                    {
                        // Six characters is the length of the "data: " prefix, so the rest of the
                        // line is one JSON object.
                        var jsonStr = line.Substring(6);
                        var googleResponse = JsonConvert.DeserializeAnonymousType(jsonStr, new
                        {
                            candidates = new[] {
                                new {
                                    content = new {
                                        parts = new[] {
                                            new { text = "" }
                                        }
                                    }
                                }
                            }
                        });
                        // Each event is parsed on its own, and only its first candidate's first
                        // part is forwarded.
                        var content = googleResponse?.candidates?.FirstOrDefault()?.content?.parts?.FirstOrDefault()?.text;
                        if (!string.IsNullOrEmpty(content))
                        {
                            // Log stream chunk
                            await _logService.LogStreamChunkAsync(_provider, content);
                            
                            // The callback runs synchronously on the reading loop after the chunk
                            // is logged, so a slow callback delays reading the next line.
                            onChunk(content);
                        }
                    }
                }
            }
            // Reached after normal end of stream or cancellation, but not when reading, parsing or
            // the callback throws.
            await _logService.LogStreamEndAsync(_provider);
        }
    }
}
