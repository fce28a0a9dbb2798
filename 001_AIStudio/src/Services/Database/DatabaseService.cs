/*
 * Stores chat sessions in a local SQLite file, one ChatHistoryEntity row per chat, with the config
 * and message list kept as JSON text. A new chat is inserted once and then rewritten in place by
 * its id. Listing and page counting use the same filter on soft-deleted rows and title text.
 * Deleting either sets a flag or removes the row for good. The async methods contain no await, so
 * each one runs synchronously on the calling thread over the single shared connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SQLite;
using AIStudio.Models;
using AIStudio.Models.Database;
using Newtonsoft.Json;

namespace AIStudio.Services.Database
{
    public class DatabaseService
    {
        private readonly SQLiteConnection _connection;
        private const string DbName = "aistudio.db";

        public DatabaseService()
        {
            try
            {
                // Resolves to an AIStudio folder inside the roaming application data directory,
                // which is created on first run.
                var dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AIStudio");
                if (!Directory.Exists(dbPath))
                {
                    Directory.CreateDirectory(dbPath);
                }

                var fullPath = Path.Combine(dbPath, DbName);
                _connection = new SQLiteConnection(fullPath);
                // Creates the ChatHistory table if it is absent, so every later query can assume
                // it exists.
                _connection.CreateTable<ChatHistoryEntity>();
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public async Task<long> SaveNewChat(string title, ChatConfig config, List<ChatMessageViewModel> messages)
        {
            var chatHistory = new ChatHistoryEntity
            {
                Title = title,
                DateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Config = JsonConvert.SerializeObject(config),
                Messages = JsonConvert.SerializeObject(messages),
                IsDeleted = false
            };

            _connection.Insert(chatHistory);
            // Returns the id that SQLite assigned to the row just inserted on this connection.
            return _connection.ExecuteScalar<long>("SELECT last_insert_rowid()");
        }

        public async Task<List<AIStudio.Models.Database.ChatHistory>> GetChatHistoryList(string searchText = "", int page = 1, int pageSize = 10)
        {
            // Pages are 1-based: page 3 with pageSize 10 skips 20 rows.
            var skip = (page - 1) * pageSize;
            var query = _connection.Table<ChatHistoryEntity>().Where(x => !x.IsDeleted);

            if (!string.IsNullOrEmpty(searchText))
            {
                query = query.Where(x => x.Title.Contains(searchText));
            }

            // Dates are stored as "yyyy-MM-dd HH:mm:ss" text, whose string order matches time
            // order, so a descending sort lists the newest chats first.
            var entities = query.OrderByDescending(x => x.DateTime)
                              .Skip(skip)
                              .Take(pageSize)
                              .ToList();

            // The message JSON is not read here; the list carries only metadata, and LoadChat
            // supplies the messages.
            return entities.ConvertAll(x => new AIStudio.Models.Database.ChatHistory
            {
                Id = x.Id,
                Title = x.Title,
                DateTime = System.DateTime.Parse(x.DateTime),
                Config = JsonConvert.DeserializeObject<ChatConfig>(x.Config),
                IsDeleted = x.IsDeleted
            });
        }

        public async Task<(ChatHistory, List<ChatMessageViewModel>)> LoadChat(long chatId)
        {
            // Find ignores IsDeleted, so a soft-deleted chat can still be loaded by id; an unknown
            // id returns a pair of nulls.
            var entity = _connection.Find<ChatHistoryEntity>(chatId);
            if (entity == null) return (null, null);

            var history = new ChatHistory
            {
                Id = entity.Id,
                Title = entity.Title,
                DateTime = System.DateTime.Parse(entity.DateTime),
                Config = JsonConvert.DeserializeObject<ChatConfig>(entity.Config),
                IsDeleted = entity.IsDeleted
            };
            var messages = JsonConvert.DeserializeObject<List<ChatMessageViewModel>>(entity.Messages);

            return (history, messages);
        }

        public async Task DeleteChat(long chatId)
        {
            // Soft delete: the row stays in the table and only drops out of the listing and the
            // page count.
            var entity = _connection.Find<ChatHistoryEntity>(chatId);
            if (entity != null)
            {
                entity.IsDeleted = true;
                _connection.Update(entity);
            }
        }

        public async Task<int> GetTotalPages(string searchText = "", int pageSize = 10)
        {
            var query = _connection.Table<ChatHistoryEntity>().Where(x => !x.IsDeleted);

            if (!string.IsNullOrEmpty(searchText))
            {
                query = query.Where(x => x.Title.Contains(searchText));
            }

            var count = query.Count();
            // Example: 25 matching chats at pageSize 10 give 2.5, which rounds up to 3 pages; no
            // matches give 0.
            return (int)Math.Ceiling(count / (double)pageSize);
        }

        public async Task UpdateChat(long chatId, string title, ChatConfig config, List<ChatMessageViewModel> messages)
        {
            // Replaces the whole row keyed on chatId: the timestamp is refreshed, which moves the
            // chat to the top of the list, and IsDeleted is reset to false.
            var chatHistory = new ChatHistoryEntity
            {
                Id = chatId,
                Title = title,
                DateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Config = JsonConvert.SerializeObject(config),
                Messages = JsonConvert.SerializeObject(messages),
                IsDeleted = false
            };

            _connection.Update(chatHistory);
        }

        public async Task ClearChatMessages(long chatId)
        {
            // Stores an empty JSON array rather than null, so LoadChat still gets back an empty
            // list.
            var entity = _connection.Find<ChatHistoryEntity>(chatId);
            if (entity != null)
            {
                // 清空消息列表
                entity.Messages = JsonConvert.SerializeObject(new List<ChatMessageViewModel>());
                _connection.Update(entity);
            }
        }

        public async Task UpdateChatMessages(long chatId, List<ChatMessageViewModel> messages)
        {
            try
            {
                // Unlike UpdateChat, this keeps the stored title, config and timestamp, so the
                // chat keeps its place in the list.
                var entity = _connection.Find<ChatHistoryEntity>(chatId);
                if (entity != null)
                {
                    // 更新消息列表
                    entity.Messages = JsonConvert.SerializeObject(messages);
                    _connection.Update(entity);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public async Task HardDeleteChat(long chatId)
        {
            // Removes the row permanently, unlike DeleteChat; an unknown id does nothing.
            var entity = _connection.Find<ChatHistoryEntity>(chatId);
            if (entity != null)
            {
                _connection.Delete<ChatHistoryEntity>(chatId);
            }
        }
    }
}
