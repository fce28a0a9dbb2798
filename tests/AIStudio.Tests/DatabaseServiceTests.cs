/*
 * Exercises the chat store directly: saving chats, listing and paging them, searching by title,
 * loading config and messages, soft and hard deletion, and replacing messages. Every title begins
 * with a GUID tag made for the test instance, and every search passes that tag, so chats left by
 * other tests or earlier runs never reach the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIStudio.Models;
using AIStudio.Services.Database;
using AIStudio.Tests.Support;
using Xunit;

namespace AIStudio.Tests
{
    public class DatabaseServiceTests
    {
        private readonly DatabaseService _database;
        // Every test's titles start with a tag of its own, so searches see only its chats.
        private readonly string _tag = Guid.NewGuid().ToString("N");

        public DatabaseServiceTests()
        {
            TestProfile.Use();
            _database = new DatabaseService();
        }

        /// <summary>
        /// Even positions become user messages and odd ones replies, so "hi", "hello" gives a user
        /// turn followed by an answer.
        /// </summary>
        private Task<long> SaveAsync(string title, params string[] messages) =>
            _database.SaveNewChat($"{_tag} {title}", new ChatConfig(),
                messages.Select((m, i) => new ChatMessageViewModel { Message = m, IsUser = i % 2 == 0 }).ToList());

        /// <summary>
        /// Substring(33) drops the 32-digit tag and the space after it, leaving the title as given
        /// to SaveAsync. Page defaults to 1 and page size to 10.
        /// </summary>
        private async Task<string[]> TitlesAsync(string search = "", int page = 1, int pageSize = 10) =>
            (await _database.GetChatHistoryList(_tag + search, page, pageSize)).Select(c => c.Title.Substring(33)).ToArray();

        [Fact]
        public async Task ChatsAreListedNewestFirstAndFoundByTitle()
        {
            await SaveAsync("alpha");
            // Saved times have whole seconds.
            Thread.Sleep(1100);
            await SaveAsync("beta");

            Assert.Equal(new[] { "beta", "alpha" }, await TitlesAsync());
            // The search text is the tag plus " alp", which matches "<tag> alpha" but not "<tag>
            // beta".
            Assert.Equal(new[] { "alpha" }, await TitlesAsync(" alp"));
        }

        [Fact]
        public async Task PagesSplitTheList()
        {
            for (var i = 0; i < 12; i++) await SaveAsync($"chat {i}");

            // Twelve chats at five per page need ceil(12/5) = 3 pages, holding 5, 5 and 2. The
            // distinct count of 12 shows that no chat appears on two pages.
            Assert.Equal(3, await _database.GetTotalPages(_tag, 5));
            Assert.Equal(5, (await TitlesAsync("", 2, 5)).Length);
            Assert.Equal(2, (await TitlesAsync("", 3, 5)).Length);
            Assert.Equal(12, new[] { 1, 2, 3 }.SelectMany(p => TitlesAsync("", p, 5).Result).Distinct().Count());
        }

        [Fact]
        public async Task LoadReturnsTheConfigAndMessages()
        {
            var id = await _database.SaveNewChat(_tag, new ChatConfig { Provider = "Google", Model = "gemini-exp-1206", Temperature = 0.9 },
                new List<ChatMessageViewModel> { new ChatMessageViewModel { Message = "hi", IsUser = true }, new ChatMessageViewModel { Message = "hello" } });

            var (chat, messages) = await _database.LoadChat(id);

            // The config comes back with the values it was saved with, and the messages come back
            // in saved order with their user flags.
            Assert.Equal(("Google", "gemini-exp-1206", 0.9), (chat.Config.Provider, chat.Config.Model, chat.Config.Temperature));
            Assert.Equal(new[] { ("hi", true), ("hello", false) }, messages.Select(m => (m.Message, m.IsUser)));
        }

        [Fact]
        public async Task SoftDeleteHidesTheChatUntilItIsUpdated()
        {
            var id = await SaveAsync("kept", "hi");

            // Soft deletion hides the chat from the list and from the page count. LoadChat still
            // returns it, flagged IsDeleted.
            await _database.DeleteChat(id);
            Assert.Empty(await TitlesAsync());
            Assert.Equal(0, await _database.GetTotalPages(_tag));
            Assert.True((await _database.LoadChat(id)).Item1.IsDeleted);

            // Updating a soft-deleted chat brings it back under its new title.
            await _database.UpdateChat(id, $"{_tag} revived", new ChatConfig(), new List<ChatMessageViewModel>());
            Assert.Equal(new[] { "revived" }, await TitlesAsync());
        }

        [Fact]
        public async Task MessagesAreClearedUpdatedAndTheChatHardDeleted()
        {
            var id = await SaveAsync("chat", "hi", "hello");

            // Clearing removes the messages but keeps the chat, so it still loads and can take new
            // messages.
            await _database.ClearChatMessages(id);
            Assert.Empty((await _database.LoadChat(id)).Item2);

            await _database.UpdateChatMessages(id, new List<ChatMessageViewModel> { new ChatMessageViewModel { Message = "again", IsUser = true } });
            Assert.Equal(new[] { "again" }, (await _database.LoadChat(id)).Item2.Select(m => m.Message));

            await _database.HardDeleteChat(id);
            // After a hard delete, LoadChat finds nothing and returns a pair of nulls.
            Assert.Equal((null, null), await _database.LoadChat(id));
        }
    }
}
