/*
 * Describes one saved chat: its id, title, time, the chat settings used, and a soft-delete flag.
 */
using System;

namespace AIStudio.Models.Database
{
    public class ChatHistory
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public DateTime DateTime { get; set; }
        public ChatConfig Config { get; set; }

        /// <summary>
        /// 标记该聊天记录是否已被删除
        /// true: 已删除（仅标记删除，不物理删除）
        /// false: 正常显示
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}
