/*
 * Holds one chat message for display, with a sender flag and a placeholder marker; only setting
 * Message raises PropertyChanged, so bound views refresh when the text changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIStudio.Models
{
    public class ChatMessageViewModel : INotifyPropertyChanged
    {
        private string _message;
        public string Message
        { 
            get => _message;
            set
            {
                _message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        public bool IsUser { get; set; }
        /// <summary>
        /// Computed from IsUser on each read; neither property raises a change notification.
        /// </summary>
        public string Role => IsUser ? "You" : "Assistant";

        // 添加标记来识别"正在输入"消息
        public bool IsPlaceholder { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
