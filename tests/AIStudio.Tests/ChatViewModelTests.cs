/*
 * Drives the chat view model end to end against a local provider API server whose replies, as the
 * assertions expect them, name the model, give the count of messages it received and repeat the
 * last message's text. Each test sets the options to that server's URL and a key, builds a view
 * model from them, and sends through SendAsync, which saves a new chat first. The tests then
 * compare three things: the visible messages, the request body the server last saw and the
 * messages stored for the current chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AIStudio.Models;
using AIStudio.Services.AI.Core;
using AIStudio.Services.Core;
using AIStudio.Stubs;
using AIStudio.Tests.Support;
using AIStudio.ViewModels;
using Xunit;

namespace AIStudio.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test has its own server, package and view
    /// model, and Dispose stops that test's server.
    /// </summary>
    public sealed class ChatViewModelTests : IDisposable
    {
        private readonly ProviderApiServer _api = new ProviderApiServer();
        private readonly AIStudioPackage _package = VisualStudioHost.CreatePackage();
        private readonly AIChatViewModel _chat;

        public ChatViewModelTests()
        {
            TestProfile.Use();
            var options = _package.GeneralOptions;
            options.OpenAIApiBaseUrl = _api.BaseUrl;
            options.OpenAIApiKey = "test-key";
            // The view model is made only after the options hold the local URL and the key.
            _chat = new AIChatViewModel(new AIServiceFactory(new OptionsService(_package), new LogService(_package)));
        }

        public void Dispose() => _api.Dispose();

        /// <summary>
        /// Sends as the chat window does: a new chat is saved first, then the command runs.
        /// </summary>
        private async Task SendAsync(string text)
        {
            // Only the first send of a test saves a new chat. Later sends reuse its id, so every
            // message of the test lands in one stored chat.
            if (_chat.CurrentChatId == null)
            {
                _chat.CurrentChatId = await _chat.DatabaseService.SaveNewChat(text, new ChatConfig(), new List<ChatMessageViewModel>());
            }
            _chat.InputText = text;
            // Awaiting ExecuteAsync on the concrete command makes the test wait until the reply
            // has arrived and the chat is saved.
            await ((RelayCommand)_chat.SendMessageCommand).ExecuteAsync();
        }

        private async Task<string[]> SavedMessagesAsync()
        {
            // Needs a current chat: .Value throws if nothing has been sent yet.
            var (_, messages) = await _chat.DatabaseService.LoadChat(_chat.CurrentChatId.Value);
            return messages.Select(m => m.Message).ToArray();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SendFillsTheReplyAndSavesTheChat(bool stream)
        {
            _chat.EnableStreaming = stream;

            await SendAsync("hi");

            Assert.Equal("", _chat.InputText);
            Assert.False(_chat.IsProcessing);
            // The request holds just "hi" because no system prompt is set, and the model is the
            // one the view model starts with, gpt-4o-mini.
            var expected = new[] { "hi", "gpt-4o-mini got 1 messages: hi" };
            Assert.Equal(expected, _chat.Messages.Select(m => m.Message));
            Assert.False(_chat.Messages[1].IsUser || _chat.Messages[1].IsPlaceholder);
            Assert.Equal(expected, await SavedMessagesAsync());
        }

        [Fact]
        public async Task TheContextHoldsTheSystemPromptAndTheNewestMessages()
        {
            _chat.SystemPrompt = "Be brief.";
            _chat.ContextMessageCount = 2;
            _chat.Temperature = 0.6;
            _chat.MaxContextLength = 1234;

            await SendAsync("one");
            await SendAsync("two");

            // With two context messages, the second request holds the system prompt, the first
            // reply and "two", and "one" falls out. The first reply reads "2 messages" because its
            // own request held the prompt and "one".
            var sent = _api.LastBody["messages"].Select(m => ((string)m["role"], (string)m["content"]));
            Assert.Equal(new[] { ("system", "Be brief."), ("assistant", "gpt-4o-mini got 2 messages: one"), ("user", "two") }, sent);
            Assert.Equal(0.6, (double)_api.LastBody["temperature"]);
            Assert.Equal(1234, (int)_api.LastBody["max_tokens"]);
        }

        [Fact]
        public async Task RegenerateReplacesOnlyThatPairsReply()
        {
            await SendAsync("one");
            await SendAsync("two");
            _chat.SelectedModel = "gpt-4o";

            // Regenerating the first pair with gpt-4o resends only "one", so that reply counts 1
            // message. The second pair's reply keeps its earlier text, which counted "one", its
            // reply and "two".
            await _chat.RegenerateMessagePairAsync(_chat.Messages[1]);

            var expected = new[] { "one", "gpt-4o got 1 messages: one", "two", "gpt-4o-mini got 3 messages: two" };
            Assert.Equal(expected, _chat.Messages.Select(m => m.Message));
            Assert.Equal(expected, await SavedMessagesAsync());
        }

        [Fact]
        public async Task DeleteAndLoadWorkOnTheSavedChat()
        {
            await SendAsync("one");
            var chatId = _chat.CurrentChatId.Value;

            await _chat.DeleteMessageAsync(_chat.Messages[0]);
            // Clearing the visible list before loading proves the deletion reached the stored
            // chat, not just the screen.
            _chat.Messages.Clear();
            await _chat.LoadChat(chatId);
            Assert.Equal(new[] { "gpt-4o-mini got 1 messages: one" }, _chat.Messages.Select(m => m.Message));

            await _chat.DeleteChatAsync(chatId);
            Assert.Empty(_chat.Messages);
            Assert.Null(_chat.CurrentChatId);
        }

        [Fact]
        public async Task AFailingSendDropsThePlaceholderAndThrows()
        {
            // With an empty key the send throws HttpRequestException. The user's message stays,
            // and the pending reply is removed.
            _package.GeneralOptions.OpenAIApiKey = "";

            await Assert.ThrowsAsync<HttpRequestException>(() => SendAsync("hi"));

            Assert.Equal(new[] { "hi" }, _chat.Messages.Select(m => m.Message));
            Assert.False(_chat.IsProcessing);
        }

        [Fact]
        public async Task CancelKeepsWhatCameSoFar()
        {
            // Cancels as soon as the placeholder reply first changes, so only that first update,
            // the model name, remains.
            _chat.Messages.CollectionChanged += (s, e) =>
            {
                var reply = e.NewItems?.OfType<ChatMessageViewModel>().FirstOrDefault(m => m.IsPlaceholder);
                if (reply != null) reply.PropertyChanged += (o, a) => _chat.CancelGeneration();
            };

            await SendAsync("a long question");

            Assert.Equal("gpt-4o-mini", _chat.Messages[1].Message);
            Assert.False(_chat.IsProcessing);
        }
    }
}
