/*
 * A plain pair of a chat title and its preformatted date text.
 */
namespace AIStudio.ToolWindows
{
    public class ChatHistoryItem
    {
        public string Title { get; set; }
        public string DateTime { get; set; }
    }
}
