/*
 * Holds one chat's messages and generation settings for the chat window, and drives each reply
 * through the same path. A send or a regenerate puts a placeholder reply at a position, builds a
 * ChatRequest from the messages before that position, and fills the placeholder from the service
 * that the factory makes for SelectedProvider, either streamed or whole. After that, the whole
 * message list is saved under CurrentChatId. The settings start from a new ChatConfig's defaults,
 * and only the latest generation's CancellationTokenSource is kept, which CancelGeneration
 * cancels. While CurrentChatId is null nothing is saved, so a caller must set it for messages to
 * be stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AIStudio.Models;
using AIStudio.Models.AI;
using AIStudio.Services.AI.Core;
using AIStudio.Services.Database;

namespace AIStudio.ViewModels
{
    /// <summary>
    /// State and actions of the chat window. It uses plain async/await, so its continuations run
    /// in the caller's context, which for the window is the UI thread.
    /// </summary>
    public class AIChatViewModel : INotifyPropertyChanged
    {
        private readonly AIServiceFactory _aiServiceFactory;
        /// <summary>
        /// Replaced by each GenerateReplyAsync with its own source and left set after that
        /// generation ends, so CancelGeneration always targets the most recently started one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Null means the chat has no stored row; SaveMessagesAsync then does nothing.
        /// </summary>
        private long? _currentChatId;
        private bool _isProcessing;
        private string _inputText = "";
        private string _selectedProvider;
        private string _selectedModel;
        private int _maxContextLength;
        private double _temperature;
        private double _topP;
        private double _frequencyPenalty;
        private double _presencePenalty;
        private string _systemPrompt;
        private bool _enableStreaming;
        private int _contextMessageCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public AIChatViewModel(AIServiceFactory aiServiceFactory)
        {
            _aiServiceFactory = aiServiceFactory;
            DatabaseService = new DatabaseService();

            var defaults = new ChatConfig();
            _selectedProvider = defaults.Provider;
            _selectedModel = defaults.Model;
            _maxContextLength = defaults.MaxContextLength;
            _temperature = defaults.Temperature;
            _topP = defaults.TopP;
            _frequencyPenalty = defaults.FrequencyPenalty;
            _presencePenalty = defaults.PresencePenalty;
            _systemPrompt = defaults.SystemPrompt;
            _enableStreaming = defaults.EnableStreaming;
            _contextMessageCount = defaults.ContextMessageCount;

            // The command ignores its parameter, since SendMessageAsync takes none.
            SendMessageCommand = new RelayCommand(SendMessageAsync);
        }

        public DatabaseService DatabaseService { get; }

        /// <summary>
        /// The chat list binds to this instance, so it is changed in place and never replaced.
        /// </summary>
        public ObservableCollection<ChatMessageViewModel> Messages { get; } = new ObservableCollection<ChatMessageViewModel>();

        public ICommand SendMessageCommand { get; }

        public long? CurrentChatId { get => _currentChatId; set => SetProperty(ref _currentChatId, value); }
        /// <summary>
        /// True from just before the service call until the finally block, on success, cancellation
        /// and failure alike.
        /// </summary>
        public bool IsProcessing { get => _isProcessing; set => SetProperty(ref _isProcessing, value); }
        public string InputText { get => _inputText; set => SetProperty(ref _inputText, value); }
        public string SelectedProvider { get => _selectedProvider; set => SetProperty(ref _selectedProvider, value); }
        public string SelectedModel { get => _selectedModel; set => SetProperty(ref _selectedModel, value); }
        public int MaxContextLength { get => _maxContextLength; set => SetProperty(ref _maxContextLength, value); }
        public double Temperature { get => _temperature; set => SetProperty(ref _temperature, value); }
        public double TopP { get => _topP; set => SetProperty(ref _topP, value); }
        public double FrequencyPenalty { get => _frequencyPenalty; set => SetProperty(ref _frequencyPenalty, value); }
        public double PresencePenalty { get => _presencePenalty; set => SetProperty(ref _presencePenalty, value); }
        public string SystemPrompt { get => _systemPrompt; set => SetProperty(ref _systemPrompt, value); }
        public bool EnableStreaming { get => _enableStreaming; set => SetProperty(ref _enableStreaming, value); }
        public int ContextMessageCount { get => _contextMessageCount; set => SetProperty(ref _contextMessageCount, value); }

        /// <summary>
        /// Takes the input text as the user message and asks for a reply; a failure reaches the
        /// caller after the unfinished reply is dropped.
        /// </summary>
        private async Task SendMessageAsync()
        {
            var text = InputText;
            // Whitespace-only input returns early and leaves InputText as it was.
            if (string.IsNullOrWhiteSpace(text)) return;
            // Cleared before the request, because the text is already kept as the user message
            // added next.
            InputText = "";

            Messages.Add(new ChatMessageViewModel { Message = text, IsUser = true });
            // After the add, Count is the index just past the new user message. With 2 earlier
            // messages, Count is 3, so the placeholder goes at 3 and all 3 messages form the
            // context.
            await GenerateReplyAsync(Messages.Count);
        }

        public void CancelGeneration()
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Asks again for the reply of the pair that the message belongs to, with the context up
        /// to its user message; the old reply stays when the new request fails.
        /// </summary>
        public async Task RegenerateMessagePairAsync(ChatMessageViewModel message)
        {
            var index = Messages.IndexOf(message);
            // A reply at index 5 gives user index 4; a user message uses its own index.
            var userIndex = message.IsUser ? index : index - 1;
            // Returns when the message is not in the list (index -1), when a reply is the first
            // message (userIndex -1), or when a reply follows another reply.
            if (index < 0 || userIndex < 0 || !Messages[userIndex].IsUser) return;

            var replyIndex = userIndex + 1;
            // Only a non-user message directly after the user message counts as its reply. If a
            // user message or nothing follows, nothing is removed and the new reply is inserted
            // there.
            var oldReply = replyIndex < Messages.Count && !Messages[replyIndex].IsUser ? Messages[replyIndex] : null;
            if (oldReply != null) Messages.RemoveAt(replyIndex);

            try
            {
                // The context is Messages[0..replyIndex), ending with the user message; later
                // messages keep their place after the new reply and are not sent.
                await GenerateReplyAsync(replyIndex);
            }
            catch
            {
                // GenerateReplyAsync has already removed its placeholder, so the old reply returns
                // to the same index. A cancellation is not rethrown, so it does not restore the
                // old reply.
                if (oldReply != null) Messages.Insert(replyIndex, oldReply);
                throw;
            }
        }

        public async Task DeleteMessageAsync(ChatMessageViewModel message)
        {
            // The save runs even when the message was not in the list.
            Messages.Remove(message);
            await SaveMessagesAsync();
        }

        public async Task LoadChat(long chatId)
        {
            var (chat, messages) = await DatabaseService.LoadChat(chatId);
            // An unknown id leaves the shown messages and CurrentChatId unchanged.
            if (chat == null) return;

            Messages.Clear();
            foreach (var message in messages ?? new List<ChatMessageViewModel>())
            {
                Messages.Add(message);
            }
            CurrentChatId = chatId;
        }

        public async Task DeleteChatAsync(long chatId)
        {
            await DatabaseService.DeleteChat(chatId);
            // The window is cleared only when the deleted chat is the one shown.
            if (CurrentChatId == chatId)
            {
                Messages.Clear();
                CurrentChatId = null;
            }
        }

        /// <summary>
        /// Puts a placeholder at insertAt, fills it from the provider with the messages before it as
        /// context, and saves the chat.
        /// </summary>
        private async Task GenerateReplyAsync(int insertAt)
        {
            // Built before the placeholder is inserted, from the first insertAt messages only.
            var request = BuildRequest(Messages.Take(insertAt));
            var reply = new ChatMessageViewModel { Message = "", IsUser = false, IsPlaceholder = true };
            Messages.Insert(insertAt, reply);

            // The local copy, not the field, decides in the catch filter, so a newer generation
            // replacing the field cannot change which token is checked.
            var cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource = cancellationTokenSource;
            IsProcessing = true;
            try
            {
                var service = _aiServiceFactory.CreateService(SelectedProvider);
                if (EnableStreaming)
                {
                    // Each chunk is appended to the bound message, so the reply grows on screen
                    // while it streams.
                    await service.StreamChatAsync(request, chunk => reply.Message += chunk, cancellationTokenSource.Token);
                }
                else
                {
                    reply.Message = await service.ChatAsync(request, cancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException) when (cancellationTokenSource.IsCancellationRequested)
            {
                // A cancelled reply keeps what came so far.
            }
            catch
            {
                // Any other failure drops the placeholder, together with any text streamed so far,
                // and rethrows. The steps after finally are skipped, so nothing is saved.
                Messages.Remove(reply);
                throw;
            }
            finally
            {
                IsProcessing = false;
            }

            // Reached after success or cancellation.
            reply.IsPlaceholder = false;
            // An empty reply, such as one cancelled before its first chunk, is removed rather than
            // saved.
            if (string.IsNullOrEmpty(reply.Message))
            {
                Messages.Remove(reply);
            }
            await SaveMessagesAsync();
        }

        /// <summary>
        /// The system prompt, when set, comes first; then the newest ContextMessageCount messages,
        /// oldest first, leaving out placeholders.
        /// </summary>
        private ChatRequest BuildRequest(IEnumerable<ChatMessageViewModel> history)
        {
            // MaxContextLength is sent as the request's MaxTokens.
            var request = new ChatRequest
            {
                Model = SelectedModel,
                GenerationConfig = new ChatGenerationConfig
                {
                    MaxTokens = MaxContextLength,
                    Temperature = Temperature,
                    TopP = TopP,
                    FrequencyPenalty = FrequencyPenalty,
                    PresencePenalty = PresencePenalty
                }
            };

            if (!string.IsNullOrWhiteSpace(SystemPrompt))
            {
                request.AddSystemMessage(SystemPrompt);
            }

            // With ContextMessageCount 4 and six messages m1..m6, reversing and taking 4 gives
            // m6..m3, and reversing again gives m3..m6. A count of zero or less sends no history,
            // only the system prompt.
            foreach (var message in history.Where(m => !m.IsPlaceholder).Reverse().Take(ContextMessageCount).Reverse())
            {
                request.Messages.Add(message.IsUser
                    ? ChatMessage.CreateUserMessage(message.Message)
                    : ChatMessage.CreateAssistantMessage(message.Message));
            }

            return request;
        }

        private async Task SaveMessagesAsync()
        {
            if (CurrentChatId.HasValue)
            {
                // Sends a snapshot of the whole list each time, not just the changes.
                await DatabaseService.UpdateChatMessages(CurrentChatId.Value, Messages.ToList());
            }
        }

        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values raise no event. The property name comes from the calling setter through
            // CallerMemberName.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
