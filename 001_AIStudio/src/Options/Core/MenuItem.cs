/*
 * Describes one configurable menu entry: a name and a prompt template, plus output settings that
 * by default are enabled, streamed, sent to the chat window and placed below.
 */
namespace AIStudio.Options.Core
{
    public class MenuItem
    {
        public string Name { get; set; }
        public string Prompt { get; set; }
        public bool IsEnabled { get; set; } = true;
        public OutputMode OutputMode { get; set; } = OutputMode.ChatWindow;
        public OutputPosition OutputPosition { get; set; } = OutputPosition.Below;
        public bool EnableStreaming { get; set; } = true;

        public MenuItem() { }
    }
}
