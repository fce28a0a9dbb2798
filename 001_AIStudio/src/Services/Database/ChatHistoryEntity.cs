/*
 * SQLite row for one saved chat, holding JSON text for its config and messages, a sortable
 * timestamp string and a soft-delete flag.
 */
using System;
using SQLite;

namespace AIStudio.Services.Database
{
    [Table("ChatHistory")]
    public class ChatHistoryEntity
    {
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }
        public string Title { get; set; }
        public string DateTime { get; set; }
        public string Config { get; set; }
        public string Messages { get; set; }
        public bool IsDeleted { get; set; }
    }
}
