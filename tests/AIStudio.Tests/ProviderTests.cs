/*
 * Sends one four-message conversation through each provider service from the factory to a local
 * API server, in plain and in streaming mode, and checks the request body that server last
 * received. The message count in each expected reply shows whether the provider kept the system
 * prompt in its message list or moved it elsewhere. Other tests cover failed requests, unknown
 * provider names, the headers and base URLs that OptionsService builds, HTTP and SOCKS proxies run
 * as local tinyproxy and microsocks processes, and how AIProviderConfig reads model lists from the
 * options. The options belong to a package made for each test, so a setting changed in one test
 * does not reach the next.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AIStudio.Models;
using AIStudio.Models.AI;
using AIStudio.Options;
using AIStudio.Options.Core;
using AIStudio.Services.AI.Core;
using AIStudio.Services.Core;
using AIStudio.Stubs;
using AIStudio.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AIStudio.Tests
{
    /// <summary>
    /// xUnit makes an instance for each test and disposes it afterwards, so each test's API server
    /// and SOCKS relays are stopped when it ends.
    /// </summary>
    public sealed class ProviderTests : IDisposable
    {
        private readonly ProviderApiServer _api = new ProviderApiServer();
        private readonly AIStudioPackage _package = VisualStudioHost.CreatePackage();
        private GeneralOptions Options => _package.GeneralOptions;

        public ProviderTests()
        {
            // All three providers target one local server, so LastBody always holds whichever
            // request was sent last.
            Options.OpenAIApiBaseUrl = Options.AnthropicApiBaseUrl = Options.GoogleAIApiBaseUrl = _api.BaseUrl;
            Options.OpenAIApiKey = Options.AnthropicApiKey = Options.GoogleAIApiKey = "test-key";
        }

        public void Dispose()
        {
            _api.Dispose();
            // Stops the SOCKS relays while the thread pool still runs; their own clean-up at
            // process exit can wait forever under Mono.
            IxteTor.SocksProxy.SocksWebProxy.CleanupAll();
        }

        /// <summary>
        /// Builds a fresh factory on each call, using this test's package and its current options.
        /// </summary>
        private AIServiceFactory Factory() => new AIServiceFactory(new OptionsService(_package), new LogService(_package));

        /// <summary>
        /// Each generation setting gets a distinct value, so every one of them can be picked out in
        /// the request body. The conversation runs system, user, assistant, user.
        /// </summary>
        private static ChatRequest Conversation(string model) => new ChatRequest
        {
            Model = model,
            Messages =
            {
                ChatMessage.CreateSystemMessage("Be brief."),
                ChatMessage.CreateUserMessage("hi"),
                ChatMessage.CreateAssistantMessage("hello"),
                ChatMessage.CreateUserMessage("what is 2+2?")
            },
            GenerationConfig = new ChatGenerationConfig { MaxTokens = 300, Temperature = 0.2, TopP = 0.9, FrequencyPenalty = 0.5, PresencePenalty = 0.25 }
        };

        private async Task<string> AskAsync(string provider, string model, bool stream)
        {
            var service = Factory().CreateService(provider);
            // A streamed answer is joined from its chunks in arrival order, so it compares with
            // the same string that the plain call returns.
            if (!stream) return await service.ChatAsync(Conversation(model));

            var reply = new StringBuilder();
            await service.StreamChatAsync(Conversation(model), chunk => reply.Append(chunk));
            return reply.ToString();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task OpenAIAnswersFromWhatWasSent(bool stream)
        {
            Options.EnableLogging = true;
            // Logging is on in both modes, with a different level for each, so both kinds of
            // request also pass through logging.
            Options.LogLevel = stream ? LogLevel.Basic : LogLevel.Detailed;

            // OpenAI keeps the system prompt inside messages, so the server counts all 4.
            Assert.Equal("gpt-4o got 4 messages: what is 2+2?", await AskAsync("OpenAI", "gpt-4o", stream));

            var body = _api.LastBody;
            Assert.Equal(new[] { "system", "user", "assistant", "user" }, body["messages"].Select(m => (string)m["role"]));
            Assert.Equal(300, (int)body["max_tokens"]);
            Assert.Equal(0.2, (double)body["temperature"]);
            Assert.Equal(0.9, (double)body["top_p"]);
            Assert.Equal(0.5, (double)body["frequency_penalty"]);
            Assert.Equal(0.25, (double)body["presence_penalty"]);
            Assert.Equal(stream, (bool)body["stream"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AnthropicAnswersFromWhatWasSent(bool stream)
        {
            // Anthropic sends 3 messages, because the system prompt moves to the top-level system
            // field.
            Assert.Equal("claude-3-opus-20240229 got 3 messages: what is 2+2?", await AskAsync("Anthropic", "claude-3-opus-20240229", stream));

            var body = _api.LastBody;
            Assert.Equal("Be brief.", (string)body["system"]);
            Assert.Equal(new[] { "user", "assistant", "user" }, body["messages"].Select(m => (string)m["role"]));
            Assert.Equal(300, (int)body["max_tokens"]);
            Assert.Equal(0.2, (double)body["temperature"]);
            Assert.Equal(0.9, (double)body["top_p"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task GoogleAnswersFromWhatWasSentWithModelRoles(bool stream)
        {
            // Google also counts 3. The prompt goes in systemInstruction, the assistant turn is
            // renamed "model", and the settings sit under generationConfig with camel-case names.
            Assert.Equal("gemini-1.5-pro-latest got 3 messages: what is 2+2?", await AskAsync("Google", "gemini-1.5-pro-latest", stream));

            var body = _api.LastBody;
            Assert.Equal("Be brief.", (string)body["systemInstruction"]["parts"][0]["text"]);
            Assert.Equal(new[] { "user", "model", "user" }, body["contents"].Select(m => (string)m["role"]));
            Assert.Equal(300, (int)body["generationConfig"]["maxOutputTokens"]);
            Assert.Equal(0.2, (double)body["generationConfig"]["temperature"]);
            Assert.Equal(0.9, (double)body["generationConfig"]["topP"]);
        }

        [Theory]
        [InlineData("OpenAI", false)]
        [InlineData("Anthropic", true)]
        [InlineData("Google", false)]
        public async Task AnErrorStatusReachesTheCaller(string provider, bool stream)
        {
            // With every key cleared, each provider's request fails. The data rows mix plain and
            // streaming calls.
            Options.OpenAIApiKey = Options.AnthropicApiKey = Options.GoogleAIApiKey = "";

            await Assert.ThrowsAsync<HttpRequestException>(() => AskAsync(provider, "any-model", stream));
        }

        [Fact]
        public void FactoryRefusesAnUnknownProvider()
        {
            Assert.Throws<NotSupportedException>(() => Factory().CreateService("Mistral"));
        }

        [Fact]
        public void OptionsServiceGivesBaseUrlsAndHeadersPerProvider()
        {
            var service = new OptionsService(_package);
            Options.OpenAIApiBaseUrl = "http://127.0.0.1:1/openai";
            Options.OpenAIOrganizationId = "org-7";
            Options.AnthropicVersion = "2024-10-22";

            // Provider lookup ignores case, so "openai" works, and a trailing slash is added to
            // the configured URL.
            Assert.Equal("http://127.0.0.1:1/openai/", service.GetApiBaseUrl("openai"));
            Assert.Equal("Bearer test-key", service.GetHeaders("OpenAI")["Authorization"]);
            Assert.Equal("org-7", service.GetHeaders("OpenAI")["OpenAI-Organization"]);
            Assert.Equal("2024-10-22", service.GetHeaders("Anthropic")["anthropic-version"]);
            Assert.Equal("test-key", service.GetHeaders("Anthropic")["x-api-key"]);
            // Google's Authorization header carries the bare key, unlike the Bearer form that
            // OpenAI gets.
            Assert.Equal("test-key", service.GetHeaders("Google")["Authorization"]);

            Options.OpenAIOrganizationId = "";
            // An empty organization id leaves the header out rather than sending it blank.
            Assert.False(service.GetHeaders("OpenAI").ContainsKey("OpenAI-Organization"));

            Options.GoogleAIApiBaseUrl = "";
            // An empty base URL and an unknown provider fail with different exception types.
            Assert.Throws<InvalidOperationException>(() => service.GetApiBaseUrl("Google"));
            Assert.Throws<ArgumentException>(() => service.GetHeaders("Mistral"));
        }

        [Fact]
        public async Task RequestsGoThroughTheHttpProxyOnItsPort()
        {
            var port = ServerProcess.FreePort();
            // The config makes tinyproxy listen only on loopback at the free port and forward
            // every request upstream to the local API server's port.
            var config = System.IO.Path.GetTempFileName();
            // The client never sends a loopback address through a proxy, so the request names
            // another host, and tinyproxy hands everything on to the API stand-in.
            System.IO.File.WriteAllText(config, $"Port {port}\nListen 127.0.0.1\nAllow 127.0.0.1\nTimeout 30\n" +
                $"Upstream http 127.0.0.1:{new Uri(_api.BaseUrl).Port}\n");
            // The using declaration disposes the tinyproxy process wrapper when the test ends.
            using var tinyproxy = new ServerProcess(port, "tinyproxy", "-d", "-c", config);
            // The client only has to hand this host to the proxy, and tinyproxy's upstream setting
            // decides where the request actually goes.
            Options.OpenAIApiBaseUrl = "http://api.provider.test/v1/";
            Options.ProxyType = ProxyType.HTTP;
            Options.ProxyHost = "127.0.0.1";
            Options.ProxyPort = port;

            Assert.Equal("gpt-4o got 4 messages: what is 2+2?", await AskAsync("OpenAI", "gpt-4o", false));
            // tinyproxy adds a Via header naming itself, which shows that the request passed
            // through it.
            Assert.Contains("tinyproxy", _api.LastHeaders["Via"]);
        }

        [Fact]
        public async Task RequestsGoThroughTheSocksProxyWithItsCredentials()
        {
            var port = ServerProcess.FreePort();
            // This microsocks instance accepts only user bob with password pw.
            using var microsocks = new ServerProcess(port, "microsocks", "-i", "127.0.0.1", "-p", port.ToString(), "-u", "bob", "-P", "pw");
            Options.ProxyType = ProxyType.SOCKS;
            Options.ProxyHost = "127.0.0.1";
            Options.ProxyPort = port;
            Options.ProxyUsername = "bob";

            Options.ProxyPassword = "wrong";
            // With the wrong password the call must fail, and any exception type is accepted.
            await Assert.ThrowsAnyAsync<Exception>(() => AskAsync("Anthropic", "claude-3-opus-20240229", true));

            // The same host, port and user then succeed once the password is right.
            Options.ProxyPassword = "pw";
            Assert.Equal("claude-3-opus-20240229 got 3 messages: what is 2+2?", await AskAsync("Anthropic", "claude-3-opus-20240229", true));
        }

        [Fact]
        public void ProviderConfigTakesModelListsFromTheOptions()
        {
            // AIProviderConfig is static, so it is set up here and reset in finally, leaving no
            // options behind for other tests.
            AIProviderConfig.Initialize(Options);
            // Entries are trimmed of spaces. The blank Google list makes Google fall back to
            // gemini-exp-1206.
            Options.OpenAIModels = " a-model , b-model ";
            Options.GoogleAIModels = "  ";
            try
            {
                Assert.Equal(new[] { "a-model", "b-model" }, AIProviderConfig.GetModels("openai"));
                // DefaultModel is the first entry of the OpenAI list.
                Assert.Equal("a-model", AIProviderConfig.DefaultModel);
                Assert.Equal("gemini-exp-1206", AIProviderConfig.GetDefaultModel("Google"));
                Assert.True(AIProviderConfig.IsValidModel("OpenAI", "b-model"));
                // gpt-4o is rejected because only the listed models count as valid for OpenAI.
                Assert.False(AIProviderConfig.IsValidModel("OpenAI", "gpt-4o"));
                Assert.False(AIProviderConfig.IsValidProvider("Mistral"));
                Assert.Throws<ArgumentException>(() => AIProviderConfig.GetModels("Mistral"));

                // Given the package instead, the options are looked up on first use.
                AIProviderConfig.Initialize((GeneralOptions)null);
                AIProviderConfig.Initialize(_package);
                Assert.Equal(new[] { "a-model", "b-model" }, AIProviderConfig.GetModels("OpenAI"));
            }
            finally
            {
                AIProviderConfig.Initialize((GeneralOptions)null);
            }
        }
    }
}
