/*
 * Shared groundwork for chat provider services: it holds the log service and options, gates
 * request logging on them, and turns a server-sent-event response body into content chunks.
 * Subclasses implement the two chat calls and use the logging helpers and the stream reader from
 * inside them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AIStudio.Models.AI;
using AIStudio.Services.Core;
using Newtonsoft.Json;

namespace AIStudio.Services.AI.Core
{
    public abstract class BaseAIService : IAIService
    {
        protected readonly LogService _logService;
        protected readonly IOptionsService _options;

        public abstract Task<string> ChatAsync(ChatRequest request, CancellationToken cancellationToken = default);
        public abstract Task StreamChatAsync(ChatRequest request, Action<string> onChunk, CancellationToken cancellationToken = default);

        protected BaseAIService(LogService logService, IOptionsService options)
        {
            _logService = logService;
            _options = options;
        }

        /// <summary>
        /// Writes a one-line summary only when logging is enabled and the level is exactly Basic. A
        /// null message list prints an empty count instead of failing.
        /// </summary>
        protected virtual async Task LogRequestAsync(string provider, ChatRequest request)
        {
            if (!_logService.EnableLogging) return;
            
            if (_options.LogLevel == Options.LogLevel.Basic)
            {
                await _logService.LogInformationAsync($"[{provider}] Sending chat request: {request.Messages?.Count} messages");
            }
        }

        /// <summary>
        /// Only the exception message is sent, not the stack trace.
        /// </summary>
        protected virtual async Task LogErrorAsync(string provider, Exception ex)
        {
            await _logService.LogErrorAsync($"[{provider}] Error during chat: {ex.Message}");
        }

        /// <summary>
        /// Reads the body line by line. Each "data: " line carries a JSON chunk, and the first
        /// choice's delta content is logged and then passed to onChunk. Cancellation is checked
        /// before each read and simply ends the loop without throwing.
        /// </summary>
        protected async Task ProcessStreamResponseAsync(HttpResponseMessage response, Action<string> onChunk, 
            CancellationToken cancellationToken, string provider, string model)
        {
            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);
            string line;
            while (!cancellationToken.IsCancellationRequested && (line = await reader.ReadLineAsync()) != null)
            {
                // Blank lines separate events and the [DONE] line marks the end. Both are skipped
                // rather than stopping the loop, which ends only when the body runs out.
                if (string.IsNullOrEmpty(line) || line == "data: [DONE]") continue;
            
                if (!line.StartsWith("data: "))
                {
                    continue;
                }
                // Drops the 6-character "data: " prefix, so "data: {\"choices\":...}" leaves just
                // the JSON object.
                var json = line.Substring(6);
            
                try 
                {
                    // A chunk with no choices, or one whose delta carries no content, gives null
                    // or empty text and is not forwarded.
                    var chunk = JsonConvert.DeserializeAnonymousType(json, 
                        new { choices = new[] { new { delta = new { content = "" } } } });
                    var content = chunk?.choices?.FirstOrDefault()?.delta?.content;
                    if (!string.IsNullOrEmpty(content))
                    {
                        await _logService.LogStreamChunkAsync(provider, content);
                        onChunk(content);
                    }
                }
                catch (JsonException)
                {
                    // A line that isn't valid JSON is skipped, so one bad chunk doesn't end the
                    // stream.
                    continue;
                }
            
                // Forces an asynchronous continuation after each data line, so a fast stream is
                // not processed entirely synchronously in one go.
                await Task.Yield();
            }
            // Runs whether the body ended or the loop stopped on cancellation, but not if a read
            // or log call throws.
            await _logService.LogStreamEndAsync(provider);
        }
    }
}
