namespace AIStudio.Options.Core
{
    /// <summary>
    /// Where and how a response is placed; only ChatWindow leaves the editor unchanged.
    /// </summary>
    public enum OutputMode
    {
        Insert,                   // Insert at output position without additional formatting
        CommentAndInsertBelow,   // Add response as comment with instructions
        InsertAsComment,         // Insert response as comment at output position
        Replace,                 // Replace selection with AI response
        ChatWindow              // Send to chat window instead of editor
    }
}
