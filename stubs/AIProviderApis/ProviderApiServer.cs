// Stand-in for the OpenAI, Anthropic and Google (Gemini) chat APIs, which cannot be reached here:
// one loopback HTTP server that answers each API's chat call, whole or as server-sent events, in
// that API's JSON shape. The reply is computed from the request: "<model> got <n> messages:
// <last user message>". It refuses, with the API's error status, a request without its key or
// auth header, an Anthropic request without max_tokens or anthropic-version, and a Google request
// with a role other than user or model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIStudio.Stubs
{
    public sealed class ProviderApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Base URL to set as every provider's API base URL.
        /// </summary>
        public string BaseUrl { get; }

        /// <summary>
        /// The body and headers of the last request, so a test can see what was sent.
        /// </summary>
        public JObject LastBody { get; private set; }
        public WebHeaderCollection LastHeaders { get; private set; }

        public ProviderApiServer()
        {
            // Port 0 lets the system pick a free port, which is then released and reused by the
            // listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = $"http://127.0.0.1:{port}/v1/";
            // Any host name is taken, so that requests passed on by a proxy for a host name other
            // than 127.0.0.1 are served too.
            _listener.Prefixes.Add($"http://*:{port}/");
            _listener.Start();
            _ = ListenAsync();
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    LastBody = JObject.Parse(reader.ReadToEnd());
                }
                LastHeaders = (WebHeaderCollection)request.Headers;
                var path = request.Url.AbsolutePath;

                if (request.HttpMethod == "POST" && path.EndsWith("/chat/completions"))
                    OpenAI(request, response);
                else if (request.HttpMethod == "POST" && path.EndsWith("/messages"))
                    Anthropic(request, response);
                else if (request.HttpMethod == "POST" && path.Contains("/models/") && path.Contains(":"))
                    Google(request, response, path);
                else
                    Send(response, 404, new JObject { ["error"] = "not found" });
            }
            catch (Exception ex)
            {
                // Any failure while reading or handling, such as a body that is not JSON, is
                // answered with 400 and the exception message.
                Send(response, 400, new JObject { ["error"] = ex.Message });
            }
        }

        private void OpenAI(HttpListenerRequest request, HttpListenerResponse response)
        {
            var auth = request.Headers["Authorization"] ?? "";
            // Any non-empty bearer value is accepted, unlike the real API, which answers 401 for a
            // key it does not know.
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
            {
                Send(response, 401, Error("invalid_request_error", "You didn't provide an API key."));
                return;
            }

            var model = (string)LastBody["model"];
            var messages = ((JArray)LastBody["messages"]).Select(m => ((string)m["role"], (string)m["content"])).ToList();
            var reply = Reply(model, messages);

            // Real OpenAI stream chunks also carry an id, created time and object
            // "chat.completion.chunk", and the non-streamed reply carries an id and usage; this
            // stub sends only choices, plus object and model on the non-streamed reply.
            if ((bool?)LastBody["stream"] == true)
            {
                var events = new List<string> { Json(new { choices = new[] { new { index = 0, delta = new { role = "assistant" } } } }) };
                events.AddRange(Chunks(reply).Select(c => Json(new { choices = new[] { new { index = 0, delta = new { content = c } } } })));
                events.Add("[DONE]");
                Stream(response, events.Select(e => $"data: {e}\n\n"));
                return;
            }

            Send(response, 200, JObject.FromObject(new
            {
                @object = "chat.completion",
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } }
            }));
        }

        private void Anthropic(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(request.Headers["x-api-key"]))
            {
                Send(response, 401, new JObject { ["type"] = "error", ["error"] = Error("authentication_error", "x-api-key header is required")["error"] });
                return;
            }
            if (string.IsNullOrEmpty(request.Headers["anthropic-version"]) || LastBody["max_tokens"]?.Type != JTokenType.Integer)
            {
                Send(response, 400, new JObject { ["type"] = "error", ["error"] = Error("invalid_request_error", "anthropic-version header and max_tokens are required")["error"] });
                return;
            }

            var model = (string)LastBody["model"];
            var messages = ((JArray)LastBody["messages"]).Select(m => ((string)m["role"], (string)m["content"])).ToList();
            var reply = Reply(model, messages);

            // The real Anthropic stream also sends content_block_start, content_block_stop and
            // message_delta events; this stub sends only message_start, the text deltas and
            // message_stop.
            if ((bool?)LastBody["stream"] == true)
            {
                var events = new List<string> { Event("message_start", new { type = "message_start", message = new { role = "assistant", model } }) };
                events.AddRange(Chunks(reply).Select(c => Event("content_block_delta",
                    new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = c } })));
                events.Add(Event("message_stop", new { type = "message_stop" }));
                Stream(response, events);
                return;
            }

            Send(response, 200, JObject.FromObject(new
            {
                type = "message",
                role = "assistant",
                model,
                content = new[] { new { type = "text", text = reply } },
                stop_reason = "end_turn"
            }));
        }

        private void Google(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            // Only the key query parameter is checked; the real API also accepts the key in an
            // x-goog-api-key header.
            if (string.IsNullOrEmpty(request.QueryString["key"]))
            {
                Send(response, 403, GoogleError(403, "PERMISSION_DENIED", "Method doesn't allow unregistered callers."));
                return;
            }

            var contents = ((JArray)LastBody["contents"]).Select(c => ((string)c["role"], (string)c["parts"][0]["text"])).ToList();
            var badRole = contents.FirstOrDefault(c => c.Item1 != "user" && c.Item1 != "model").Item1;
            if (badRole != null)
            {
                Send(response, 400, GoogleError(400, "INVALID_ARGUMENT", $"Please use a valid role: user, model. Got: {badRole}"));
                return;
            }

            var segment = Uri.UnescapeDataString(path.Substring(path.LastIndexOf("/models/") + 8));
            var model = segment.Substring(0, segment.IndexOf(':'));
            var reply = Reply(model, contents);
            Func<string, string> candidate = text => Json(new
            {
                candidates = new[] { new { content = new { parts = new[] { new { text } }, role = "model" }, finishReason = "STOP" } }
            });

            // Any streamGenerateContent call gets server-sent events here, whereas the real API
            // returns a JSON array unless alt=sse is given.
            if (segment.EndsWith(":streamGenerateContent"))
            {
                Stream(response, Chunks(reply).Select(c => $"data: {candidate(c)}\r\n\r\n"));
                return;
            }

            Send(response, 200, JToken.Parse(candidate(reply)));
        }

        private static string Reply(string model, List<(string Role, string Text)> messages)
        {
            var lastUser = messages.LastOrDefault(m => m.Role == "user").Text;
            return $"{model} got {messages.Count} messages: {lastUser}";
        }

        /// <summary>
        /// Splits a reply into word-sized pieces, spaces kept, so that they join back to it.
        /// </summary>
        private static IEnumerable<string> Chunks(string reply)
        {
            var start = 0;
            for (var i = 1; i <= reply.Length; i++)
            {
                if (i == reply.Length || reply[i] == ' ')
                {
                    yield return reply.Substring(start, i - start);
                    start = i;
                }
            }
        }

        private static JObject Error(string type, string message) =>
            new JObject { ["error"] = new JObject { ["type"] = type, ["message"] = message } };

        private static JObject GoogleError(int code, string status, string message) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["status"] = status } };

        private static string Json(object value) => JsonConvert.SerializeObject(value);

        private static string Event(string name, object data) => $"event: {name}\ndata: {Json(data)}\n\n";

        private static void Send(HttpListenerResponse response, int status, JToken body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void Stream(HttpListenerResponse response, IEnumerable<string> events)
        {
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            foreach (var e in events)
            {
                var bytes = Encoding.UTF8.GetBytes(e);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Flush();
            }
            response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
