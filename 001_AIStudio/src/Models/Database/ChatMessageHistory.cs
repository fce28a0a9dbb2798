/*
 * One stored chat message, linked to its chat by ChatId, with its position kept in Order.
 */
namespace AIStudio.Models.Database
{
    public class ChatMessageHistory
    {
        public long Id { get; set; }
        public long ChatId { get; set; }
        public string Message { get; set; }
        public bool IsUser { get; set; }
        public int Order { get; set; }
        public string DateTime { get; set; }
    }
}
