namespace AIStudio
{
    /// <summary>
    /// Command ids must match the ids declared for the command set in the package's command table.
    /// </summary>
    public static class PackageIds
    {
        public const int ShowAIChatWindowCommandId = 0x2200;         // Command to show chat window
        public const int EditorContextMenuCommandId = 0x1020;        // Command in editor context menu
        public const int ConfigureMenuItemsCommandId = 0x2100;       // Command to configure menu items
        public const int CancelGenerationCommandId = 0x0400;         // Command to cancel generation
        public const int SendToChatCommandId = 0x0500;              // Command to send selection to chat
        /// <summary>
        /// Dynamic ids count up from here, so fixed ids placed above this value risk clashing with
        /// them.
        /// </summary>
        public const int DynamicCommandIdStart = 0x2000;            // Start of dynamic command IDs
    }
}
