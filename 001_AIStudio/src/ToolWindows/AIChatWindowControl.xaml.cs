/*
 * Code-behind for a Visual Studio chat tool window. It builds the chat view model on the UI thread
 * and fills the provider and model drop-downs from a string-keyed copy of
 * AIProviderConfig.ProviderModels. It binds the settings controls two-way to the view model and
 * routes button and key events to view model methods and its DatabaseService. Handlers check
 * _viewModel because it stays null until the fire-and-forget setup finishes. Settings move both
 * ways: LoadConfig pushes a ChatConfig into the controls and view model, GetCurrentConfig reads
 * the controls back, and CloseConfig copies them into the view model and saves them for an active
 * chat. Both sidebars share one Overlay, and currentPage and searchText carry the history paging
 * state between calls.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using AIStudio.Models;
using Newtonsoft.Json;
using AIStudio.ViewModels;
using AIStudio.Services.Database;
using AIStudio.Services.Core;
using AIStudio.Services.AI.Core;
using System.Collections.ObjectModel;
using static Microsoft.VisualStudio.VSConstants;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Documents;
using Microsoft.VisualStudio.Text.UI.Wpf;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.Runtime.InteropServices;

namespace AIStudio.ToolWindows
{
    public partial class AIChatWindowControl : UserControl, IDisposable
    {
        /// <summary>
        /// Tracks whether the settings sidebar is shown. ToggleConfig_Click flips it and
        /// CloseConfig resets it to false. The history sidebar has no flag; its state is read from
        /// HistorySidebar.Visibility.
        /// </summary>
        private bool _isConfigOpen;
        private readonly AIStudioPackage _package;
        /// <summary>
        /// Stays null until InitializeViewModel has run on the UI thread, so handlers return early
        /// or use ?. while it is unset.
        /// </summary>
        private AIChatViewModel? _viewModel;
        /// <summary>
        /// Serves as the history page size and as the default ContextMessageCount in
        /// GetCurrentConfig and in the default configs.
        /// </summary>
        private const int PAGE_SIZE = 10;
        /// <summary>
        /// Filled only by LoadChatHistory; the other handlers work on _viewModel.Messages instead.
        /// </summary>
        private ObservableCollection<ChatMessageViewModel> _messages = new ObservableCollection<ChatMessageViewModel>();
        /// <summary>
        /// 1-based page index passed to GetChatHistoryList. It is reset to 1 when the search text
        /// changes and when the history sidebar opens.
        /// </summary>
        private int currentPage = 1;
        private string searchText = "";
        /// <summary>
        /// Keys are turned into strings with ToString so they can be compared with ComboBoxItem
        /// content and with the view model's SelectedProvider.
        /// </summary>
        private Dictionary<string, List<string>> _providerModels;

        /// <summary>
        /// Returns before the view model exists, because InitializeViewModel is started without
        /// being awaited. The subscription to the static ConfigurationChanged event keeps this
        /// control reachable until Dispose removes it.
        /// </summary>
        public AIChatWindowControl(AIStudioPackage package)
        {
            _package = package;
            _providerModels = AIProviderConfig.ProviderModels
                .ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value.ToList());
            // Must run before anything touches the named controls declared in XAML.
            InitializeComponent();

            // Initialize ViewModel
            TaskExtensions.FireAndForget(InitializeViewModel());

            // Subscribe to configuration changes
            AIProviderConfig.ConfigurationChanged += AIProviderConfig_ConfigurationChanged;
        }

        /// <summary>
        /// Order matters here. SetupBindings uses _viewModel as the binding Source, so the view
        /// model must be assigned first. The combo boxes read SelectedProvider from it.
        /// LoadSavedConfig then writes the controls, and that write flows through the bindings
        /// already in place.
        /// </summary>
        private async Task InitializeViewModel()
        {
            try
            {
                // Everything after this creates WPF state or touches controls and DataContext, so
                // it has to run on the UI thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                
                if (_package != null)
                {
                    // The services are created per control from the package. The factory receives
                    // the options and logging services it needs to build AI clients.
                    var logService = new LogService(_package);
                    var optionsService = new OptionsService(_package);
                    var aiServiceFactory = new AIServiceFactory(optionsService, logService);

                    // Initialize database service
                    var databaseService = new DatabaseService();

                    // AIChatViewModel receives only the factory; the DatabaseService used
                    // elsewhere in this control is reached through _viewModel.DatabaseService.
                    _viewModel = new AIChatViewModel(aiServiceFactory);
                    DataContext = _viewModel;
                    SetupBindings();
                    
                    // Initialize ComboBoxes
                    InitializeProviderAndModelComboBoxes();

                    // LoadSavedConfig catches its own failures, shows them, and falls back to a
                    // default ChatConfig.
                    LoadSavedConfig();

                    // Set DataContext after bindings are established
                    DataContext = _viewModel;
                }
            }
            catch (Exception)
            {
                // The exception surfaces on the task passed to TaskExtensions.FireAndForget in the
                // constructor.
                throw;
            }
        }

        /// <summary>
        /// Lists providers in dictionary key order and selects the one equal to
        /// _viewModel.SelectedProvider. It then attaches an anonymous handler that writes later
        /// selections back to the view model and rebuilds the model list. Because the handler is a
        /// lambda, each call adds one more handler and none of them can be detached.
        /// </summary>
        private void InitializeProviderAndModelComboBoxes()
        {
            // Clear existing items
            ProviderComboBox.Items.Clear();
            // Clearing the model list first means no model from the previous provider set is left
            // when UpdateModelComboBox runs below.
            ModelComboBox.Items.Clear();

            // Add providers
            foreach (string provider in _providerModels.Keys)
            {
                // Item content is the string key, and every later lookup compares against
                // Content.ToString().
                ProviderComboBox.Items.Add(new ComboBoxItem { Content = provider });
            }

            // Select the current provider
            var selectedProviderItem = ProviderComboBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(item => item.Content.ToString() == _viewModel.SelectedProvider);

            // If SelectedProvider matches no key, nothing is selected, and UpdateModelComboBox
            // leaves the model list empty.
            if (selectedProviderItem != null)
            {
                // This selection happens before the lambda below is attached, so it does not run
                // that lambda; the final UpdateModelComboBox call fills the models instead.
                ProviderComboBox.SelectedItem = selectedProviderItem;
            }

            // Handle provider selection change
            ProviderComboBox.SelectionChanged += (sender, e) =>
            {
                // Items.Clear or a cleared selection raises this with a null SelectedItem, and the
                // type check skips that case.
                if (ProviderComboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    _viewModel.SelectedProvider = selectedItem.Content.ToString();
                    UpdateModelComboBox();
                }
            };

            // Fills the models for the provider selected above. Without this call the model list
            // would stay empty until the user changes provider.
            UpdateModelComboBox();
        }

        /// <summary>
        /// Rebuilds the model list for the selected provider and keeps the view model's
        /// SelectedModel if that provider lists it. Otherwise it selects the first model and writes
        /// it back. For example, with models [a, b] and SelectedModel "c", index 0 is chosen and
        /// SelectedModel becomes "a".
        /// </summary>
        private void UpdateModelComboBox()
        {
            // If the handler is already attached, clearing raises SelectionChanged with no
            // selected item. ModelComboBox_SelectionChanged ignores that, so SelectedModel
            // survives the clear and can be matched again below.
            ModelComboBox.Items.Clear();

            if (ProviderComboBox.SelectedItem is ComboBoxItem providerItem)
            {
                string selectedProvider = providerItem.Content.ToString();

                // A provider missing from the map leaves the model list empty and does not change
                // SelectedModel.
                if (_providerModels.ContainsKey(selectedProvider))
                {
                    foreach (string model in _providerModels[selectedProvider])
                    {
                        ModelComboBox.Items.Add(new ComboBoxItem { Content = model });
                    }

                    // Select the current model if available
                    var selectedModelItem = ModelComboBox.Items.Cast<ComboBoxItem>()
                        .FirstOrDefault(item => item.Content.ToString() == _viewModel.SelectedModel);

                    // An exact string match keeps the model the view model already holds.
                    if (selectedModelItem != null)
                    {
                        ModelComboBox.SelectedItem = selectedModelItem;
                    }
                    else if (ModelComboBox.Items.Count > 0)
                    {
                        // Falls back to the first listed model. This only happens when the
                        // provider has at least one model.
                        ModelComboBox.SelectedIndex = 0;

                        // Writes the fallback choice back so the view model and the drop-down
                        // agree even before the handler is attached.
                        if (ModelComboBox.SelectedItem is ComboBoxItem defaultItem)
                        {
                            _viewModel.SelectedModel = defaultItem.Content.ToString();
                        }
                    }
                }
            }

            // Handle model selection change; removed first, so repeated calls keep one handler.
            ModelComboBox.SelectionChanged -= ModelComboBox_SelectionChanged;
            ModelComboBox.SelectionChanged += ModelComboBox_SelectionChanged;
        }

        /// <summary>
        /// Copies the picked model name into the view model. A null selection, as raised while the
        /// list is cleared, leaves SelectedModel unchanged.
        /// </summary>
        private void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ModelComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                _viewModel.SelectedModel = selectedItem.Content.ToString();
            }
        }
        
        /// <summary>
        /// Replaces _messages with a single placeholder message naming chatItem.Title and points
        /// ChatHistory at that collection. Last() cannot throw here, because one item has just been
        /// added.
        /// </summary>
        private void LoadChatHistory(ChatHistoryItem chatItem)
        {
            _messages.Clear();

            // Add a system message indicating the loaded chat
            _messages.Add(new ChatMessageViewModel
            {
                Message = $"Loading chat: {chatItem.Title}",
                IsUser = false
            });

            // Refresh the ListView to update bindings
            ChatHistory.ItemsSource = null;
            // Setting ItemsSource to null first forces the list to rebind, even when it already
            // pointed at _messages.
            ChatHistory.ItemsSource = _messages;

            // Scroll to the latest message
            ChatHistory.ScrollIntoView(_messages.Last());
        }

        /// <summary>
        /// Loads one page of chat history filtered by searchText. It is async void and is called
        /// without await, so every exception has to be caught inside; an async void has no task on
        /// which a failure could be observed.
        /// </summary>
        private async void UpdateHistoryList()
        {
            try
            {
                // Returns quietly before initialization, because the database service is reached
                // through the view model.
                if (_viewModel == null) return;

                // Get filtered chat history items from database
                var filteredItems = await _viewModel.DatabaseService.GetChatHistoryList(searchText, currentPage, PAGE_SIZE);

                // The database await may resume on a worker thread, and HistoryList may only be
                // set on the UI thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                
                HistoryList.ItemsSource = filteredItems;

                await UpdatePaginationButtons();
            }
            catch (Exception ex)
            {
                // ShowError needs the UI thread, and the failure may have surfaced on a worker
                // thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                ShowError("Failed to load the chat history", ex);
            }
        }

        /// <summary>
        /// Example: with 3 total pages and currentPage 3, Previous is enabled, Next is disabled,
        /// and the text reads "Page 3 of 3". With no matches, totalPages is 0, both buttons are
        /// disabled, and the text reads "Page 1 of 0".
        /// </summary>
        private async Task UpdatePaginationButtons()
        {
            if (_viewModel == null) return;

            int totalPages = await _viewModel.DatabaseService.GetTotalPages(searchText, PAGE_SIZE);

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            
            PreviousButton.IsEnabled = currentPage > 1;
            NextButton.IsEnabled = currentPage < totalPages;
            PageInfo.Text = $"Page {currentPage} of {totalPages}";
        }

        private void PreviousPage_Click(object? sender, RoutedEventArgs e)
        {
            // Keeps currentPage at 1 or above.
            if (currentPage > 1)
            {
                currentPage--;
                UpdateHistoryList();
            }
        }

        private void NextPage_Click(object? sender, RoutedEventArgs e)
        {
            // There is no upper bound here. The limit comes from UpdatePaginationButtons disabling
            // NextButton once currentPage reaches the total.
            currentPage++;
            UpdateHistoryList();
        }

        private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            // A null or non-TextBox sender yields an empty search. The page goes back to 1 because
            // the old page number may exceed the new result count.
            searchText = (sender as TextBox)?.Text ?? "";
            currentPage = 1;
            UpdateHistoryList();
        }

        private void Overlay_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            // The overlay serves both sidebars, so a click closes both. CloseConfig also copies
            // the settings into the view model and may start a save.
            CloseHistory();
            CloseConfig();
            // Marks the click handled so it goes no further than the overlay.
            e.Handled = true;
        }

        private void CloseHistoryButton_Click(object? sender, RoutedEventArgs e)
        {
            CloseHistory();
        }

        private void CopyMessage_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a message row, so its DataContext is that row's
            // ChatMessageViewModel.
            if ((sender as Button)?.DataContext is ChatMessageViewModel message)
            {
                try
                {
                    // Clipboard.SetText can throw while another process holds the clipboard; that
                    // failure is reported instead of crashing the handler.
                    Clipboard.SetText(message.Message);
                }
                catch (Exception ex)
                {
                    ShowError("Failed to copy message", ex);
                }
            }
        }

        /// <summary>
        /// Tells the user in a message box that an action failed; must run on the UI thread.
        /// </summary>
        private static void ShowError(string action, Exception ex)
        {
            // The method is static and has no package at hand, so it uses the global service
            // provider to show the shell message box.
            Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(
                ServiceProvider.GlobalProvider,
                $"{action}: {ex.Message}",
                "Error",
                OLEMSGICON.OLEMSGICON_CRITICAL,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        private async void RegenerateMessage_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to regenerate while a reply is in progress, which keeps one generation
            // running at a time.
            if (_viewModel == null || _viewModel.IsProcessing) return;

            if ((sender as Button)?.DataContext is ChatMessageViewModel message)
            {
                try
                {
                    // The view model works out the message pair to redo from the clicked message.
                    await _viewModel.RegenerateMessagePairAsync(message);
                }
                catch (Exception ex)
                {
                    // Shown as a reply in the chat, as a failed send is.
                    _viewModel.Messages.Add(new ChatMessageViewModel
                    {
                        Message = $"Error: {ex.Message}",
                        IsUser = false
                    });
                }
            }
        }

        private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
        {
            // Blocks deletion while a reply is being generated.
            if (_viewModel?.IsProcessing == true) return;

            if ((sender as Button)?.DataContext is ChatMessageViewModel message)
            {
                try
                {
                    // Failures here are shown in a message box, unlike send and regenerate
                    // failures, which are added to the chat as a reply.
                    await _viewModel.DeleteMessageAsync(message);
                }
                catch (Exception ex)
                {
                    ShowError("Failed to delete the message", ex);
                }
            }
        }

        private void ToggleConfig_Click(object sender, RoutedEventArgs e)
        {
            // Closing through this toggle only hides the panel. The copy into the view model and
            // the database save happen only in CloseConfig.
            _isConfigOpen = !_isConfigOpen;
            ConfigSidebar.Visibility = _isConfigOpen ? Visibility.Visible : Visibility.Collapsed;
            Overlay.Visibility = _isConfigOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the controls and copies every setting into the view model. For a chat with a
        /// positive id, it saves the title, settings and messages in the background. The panel is
        /// hidden whether or not any of this fails.
        /// </summary>
        private void CloseConfig()
        {
            try
            {
                // Save the current configuration
                var currentConfig = GetCurrentConfig();

                // Update the ViewModel with the current configuration
                if (_viewModel != null)
                {
                    _viewModel.SelectedProvider = currentConfig.Provider;
                    _viewModel.SelectedModel = currentConfig.Model;
                    _viewModel.MaxContextLength = currentConfig.MaxContextLength;
                    _viewModel.Temperature = currentConfig.Temperature;
                    _viewModel.TopP = currentConfig.TopP;
                    _viewModel.FrequencyPenalty = currentConfig.FrequencyPenalty;
                    _viewModel.PresencePenalty = currentConfig.PresencePenalty;
                    _viewModel.SystemPrompt = currentConfig.SystemPrompt;
                    _viewModel.EnableStreaming = currentConfig.EnableStreaming;
                    _viewModel.ContextMessageCount = currentConfig.ContextMessageCount;

                    // Only save config if there's an active chat with messages
                    if (_viewModel.CurrentChatId.HasValue && (_viewModel.CurrentChatId ?? 0) > 0)
                    {
                        // Runs on the thread pool, then returns to the UI thread to take a
                        // snapshot of Messages. The database write goes back to the pool so it
                        // does not block the UI.
                        TaskExtensions.FireAndForget(Task.Run(async () =>
                        {
                            try
                            {
                                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                                // The collection belongs to the UI thread. ToList takes a
                                // snapshot, so messages added later do not change what is saved.
                                var messages = _viewModel.Messages.ToList();
                                // The title is the text of the first message; an empty chat is
                                // saved as "New Chat".
                                string title = messages.FirstOrDefault()?.Message ?? "New Chat";
                                await Task.Run(async () =>
                                {
                                    await _viewModel.DatabaseService.UpdateChat(
                                        _viewModel.CurrentChatId.Value,
                                        title,
                                        currentConfig,
                                        messages
                                    );
                                });
                            }
                            catch (Exception ex)
                            {
                                // This catch covers failures from the snapshot and the database
                                // write, and shows them on the UI thread.
                                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                                ShowError("Failed to save the chat settings", ex);
                            }
                        }));
                    }
                }

                // Close the config panel
                _isConfigOpen = false;
                // The flag and both visibilities are reset together so ToggleConfig_Click stays in
                // step with what is shown.
                ConfigSidebar.Visibility = Visibility.Collapsed;
                Overlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // Reached when reading the controls or setting a view model property throws. The
                // save task reports its own errors separately.
                ShowError("Failed to save the chat settings", ex);

                // Still close the panel even if saving fails
                _isConfigOpen = false;
                ConfigSidebar.Visibility = Visibility.Collapsed;
                Overlay.Visibility = Visibility.Collapsed;
            }
        }

        private void CloseConfigButton_Click(object? sender, RoutedEventArgs e)
        {
            CloseConfig();
        }

        private void ProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unlike UpdateModelComboBox, the call here picks the first model without consulting
            // the view model's current choice.
            UpdateModelOptions();
        }

        /// <summary>
        /// Rebuilds the model list for the selected provider and selects index 0. That raises
        /// SelectionChanged, so the attached handler writes the first model into the view model.
        /// </summary>
        private void UpdateModelOptions()
        {
            if (ProviderComboBox.SelectedItem is ComboBoxItem selectedProvider)
            {
                string providerName = selectedProvider.Content.ToString();

                ModelComboBox.Items.Clear();

                if (_providerModels.ContainsKey(providerName))
                {
                    foreach (var model in _providerModels[providerName])
                    {
                        ModelComboBox.Items.Add(new ComboBoxItem { Content = model });
                    }

                    // Always the first model of the provider's list, whatever was selected before.
                    ModelComboBox.SelectedIndex = 0; // Default to first model
                }
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed chunk that int.TryParse cannot read, such as "a", "." or a lone
            // "-". Digits pass.
            e.Handled = !int.TryParse(e.Text, out _);
        }

        /// <summary>
        /// Builds a ChatConfig from the controls, with fallbacks for each empty or invalid control.
        /// No provider or model selected gives the AIProviderConfig defaults. Unparsable context
        /// length text such as "abc" gives 4000. An indeterminate checkbox gives streaming on. An
        /// unparsable message count gives PAGE_SIZE, which is 10.
        /// </summary>
        private ChatConfig GetCurrentConfig()
        {
            var config = new ChatConfig()
            {
                Provider = (ProviderComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() ?? AIProviderConfig.DefaultProvider,
                Model = (ModelComboBox.SelectedItem as ComboBoxItem)?.Content.ToString() ?? AIProviderConfig.DefaultModel,
                MaxContextLength = int.TryParse(ContextLengthTextBox.Text, out int length) ? length : 4000,
                Temperature = TemperatureSlider.Value,
                TopP = TopPSlider.Value,
                FrequencyPenalty = FrequencyPenaltySlider.Value,
                PresencePenalty = PresencePenaltySlider.Value,
                SystemPrompt = SystemPromptTextBox.Text,
                EnableStreaming = StreamResponseCheckBox.IsChecked ?? true,
                ContextMessageCount = int.TryParse(ContextMessageCountTextBox.Text, out int contextCount) ? contextCount : PAGE_SIZE
            };
            return config;
        }

        /// <summary>
        /// Returns the last ContextMessageCount items in their original order. With items m1 to m5
        /// and a count of 3: reversed gives m5..m1, taking 3 gives m5, m4, m3, and reversing again
        /// gives m3, m4, m5. A count at or above the item count returns all items, and 0 or a
        /// negative count returns none.
        /// </summary>
        private List<ChatMessageViewModel> GetContextMessages()
        {
            var config = GetCurrentConfig();

            return ChatHistory.Items
                .Cast<ChatMessageViewModel>()
                .Reverse()
                .Take(config.ContextMessageCount)
                .Reverse()
                .ToList();
        }

        /// <summary>
        /// Pushes a saved ChatConfig into the controls and then into the view model. A null config
        /// changes nothing.
        /// </summary>
        private void LoadConfig(ChatConfig config)
        {
            if (config == null) return;

            try
            {

                // Update ComboBoxes without triggering SelectionChanged
                var providerItem = ProviderComboBox.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(item => item.Content.ToString() == config.Provider);
                // An unknown provider leaves the current selection, and the rest of the config
                // still applies.
                if (providerItem != null)
                {
                    ProviderComboBox.SelectedItem = providerItem;
                }

                // Update model options for the selected provider
                UpdateModelComboBox();

                // UpdateModelComboBox selected the view model's current model or the first one, so
                // this replaces it with config.Model when the provider lists it.
                var modelItem = ModelComboBox.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(item => item.Content.ToString() == config.Model);
                if (modelItem != null)
                {
                    ModelComboBox.SelectedItem = modelItem;
                }

                // These controls are bound two-way to the view model, so each assignment already
                // updates it. The explicit block below sets the same values directly.
                ContextLengthTextBox.Text = config.MaxContextLength.ToString();
                TemperatureSlider.Value = config.Temperature;
                TopPSlider.Value = config.TopP;
                FrequencyPenaltySlider.Value = config.FrequencyPenalty;
                PresencePenaltySlider.Value = config.PresencePenalty;
                SystemPromptTextBox.Text = config.SystemPrompt;
                StreamResponseCheckBox.IsChecked = config.EnableStreaming;
                ContextMessageCountTextBox.Text = config.ContextMessageCount.ToString();

                // Update ViewModel
                if (_viewModel != null)
                {
                    // Sets the values even when a binding has not taken them, for example when the
                    // provider is not in the drop-down.
                    _viewModel.SelectedProvider = config.Provider;
                    _viewModel.SelectedModel = config.Model;
                    _viewModel.MaxContextLength = config.MaxContextLength;
                    _viewModel.Temperature = config.Temperature;
                    _viewModel.TopP = config.TopP;
                    _viewModel.FrequencyPenalty = config.FrequencyPenalty;
                    _viewModel.PresencePenalty = config.PresencePenalty;
                    _viewModel.SystemPrompt = config.SystemPrompt;
                    _viewModel.EnableStreaming = config.EnableStreaming;
                    _viewModel.ContextMessageCount = config.ContextMessageCount;
                }
            }
            catch (Exception ex)
            {
                // A failure here may leave the controls partly updated.
                ShowError("Failed to apply the chat settings", ex);
            }
        }

        private async Task SaveConfig(ChatConfig config)
        {
            try
            {
                // Convert the config (a ChatConfig object) to a JSON string.
                string json = JsonConvert.SerializeObject(config);
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Uses the stored config of the current chat when there is one. Otherwise it applies
        /// defaults: temperature 0.3, TopP 1.0, no penalties, streaming on, 4096 context length and
        /// a message count of PAGE_SIZE.
        /// </summary>
        private async Task LoadSavedConfig()
        {
            try
            {
                if (_viewModel?.CurrentChatId != null)
                {
                    // Load config from current chat
                    var (chat, messages) = await _viewModel.DatabaseService.LoadChat(_viewModel.CurrentChatId.Value);
                    // A chat with no stored config falls through to the defaults, just like a new
                    // chat.
                    if (chat?.Config != null)
                    {
                        LoadConfig(chat.Config);
                        return;
                    }
                }

                // Load default config for new chats
                LoadConfig(new ChatConfig
                {
                    Provider = AIProviderConfig.DefaultProvider,
                    Model = AIProviderConfig.DefaultModel,
                    MaxContextLength = 4096,
                    Temperature = 0.3,
                    TopP = 1.0,
                    FrequencyPenalty = 0.0,
                    PresencePenalty = 0.0,
                    SystemPrompt = "",
                    EnableStreaming = true,
                    ContextMessageCount = PAGE_SIZE
                });
            }
            catch (Exception ex)
            {
                // Loading the chat may resume off the UI thread, and ShowError and LoadConfig
                // touch UI elements.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                ShowError("Failed to load the chat settings", ex);
                // The defaults, which ChatConfig's own values match, still apply.
                LoadConfig(new ChatConfig());
            }
        }

        private void ScrollToBottom()
        {
            // Does nothing for an empty list.
            if (ChatHistory.Items.Count > 0)
            {
                ChatScrollViewer.ScrollToBottom();
                // Refresh the items after scrolling
                ChatHistory.Items.Refresh();
            }
        }

        private void ToggleHistory_Click(object sender, RoutedEventArgs e)
        {
            // The history sidebar's visibility is its only open or closed state, so it is read
            // back here.
            if (HistorySidebar.Visibility == Visibility.Visible)
            {
                CloseHistory();
            }
            else
            {
                OpenHistory();
            }
        }

        /// <summary>
        /// Resets paging and search so each opening starts at page 1 with no filter. If the box
        /// held text, clearing it raises SearchBox_TextChanged, which also starts a load.
        /// </summary>
        private void OpenHistory()
        {
            HistorySidebar.Visibility = Visibility.Visible;
            Overlay.Visibility = Visibility.Visible;
            currentPage = 1;
            searchText = "";
            // A null check, so a missing search box does not stop the reset.
            if (SearchBox != null)
            {
                SearchBox.Text = "";
            }
            UpdateHistoryList();
        }

        private void CloseHistory()
        {
            // The overlay is hidden too, even though the settings panel might still be open.
            HistorySidebar.Visibility = Visibility.Collapsed;
            Overlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the messages and sets CurrentChatId to null, so the next send creates a new
        /// database row. Settings go back to the same defaults as LoadSavedConfig.
        /// </summary>
        private void NewChat_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;

            try
            {
                // Clear current chat
                _viewModel.Messages.Clear();
                // SendButton_Click treats a null id as a new chat.
                _viewModel.CurrentChatId = null;

                // Clear input fields
                MessageInput.Text = string.Empty;

                // Reset ViewModel state
                _viewModel.IsProcessing = false;

                // Reset config without triggering events
                LoadConfig(new ChatConfig
                {
                    Provider = AIProviderConfig.DefaultProvider,
                    Model = AIProviderConfig.DefaultModel,
                    MaxContextLength = 4096,
                    Temperature = 0.3,
                    TopP = 1.0,
                    FrequencyPenalty = 0.0,
                    PresencePenalty = 0.0,
                    SystemPrompt = "",
                    EnableStreaming = true,
                    ContextMessageCount = PAGE_SIZE
                });

                // Scroll to top
                if (ChatHistory.Items.Count > 0)
                {
                    // Only runs if the list still holds items after the view model's messages were
                    // cleared.
                    ChatHistory.ScrollIntoView(ChatHistory.Items[0]);
                }

                // Refreshes the sidebar list, which may be showing the chat just left.
                UpdateHistoryList();
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Keeps CurrentChatId, so the chat's database row remains and only its messages are
        /// deleted, in the background.
        /// </summary>
        private void ClearChat_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;

            try
            {
                _viewModel.Messages.Clear();
                if (_viewModel.CurrentChatId.HasValue)
                {
                    // Runs without being awaited, so the UI clears at once whether or not the
                    // database call succeeds.
                    TaskExtensions.FireAndForget(_viewModel.DatabaseService.ClearChatMessages(_viewModel.CurrentChatId.Value));
                }

                // Clear input fields
                MessageInput.Text = string.Empty;

                // Reset ViewModel state
                _viewModel.IsProcessing = false;
                
                // Refreshes the sidebar after the database call has been started.
                UpdateHistoryList();
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Sends the typed message. It does nothing for blank input or while a reply is still being
        /// generated. A chat with no id first gets a database row, titled by the user's input, and
        /// then SendMessageCommand runs. Failures are shown as a reply in the chat.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(MessageInput.Text) || _viewModel?.IsProcessing == true)
                return;

            try
            {
                if (_viewModel != null)
                {
                    string userInput = MessageInput.Text;
                    // The box is cleared before any await, so a repeated Ctrl+Enter finds it empty
                    // and returns at the guard.
                    MessageInput.Text = string.Empty;
                    _viewModel.InputText = userInput;

                    try
                    {
                        // Returns to the UI thread before reading the controls in
                        // GetCurrentConfig.
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        if (_viewModel.CurrentChatId == null)
                        {
                            var currentConfig = GetCurrentConfig();
                            var emptyMessages = new List<ChatMessageViewModel>();
                            // The row starts with an empty message list. The returned id ties
                            // later saves and loads to this chat.
                            long chatId = await _viewModel.DatabaseService.SaveNewChat(userInput, currentConfig, emptyMessages);
                            _viewModel.CurrentChatId = chatId;
                        }

                        // InputText has already been set from the box before the command runs. A
                        // command that is not a RelayCommand makes the cast throw, and the catch
                        // turns that into an error message in the chat.
                        await ((RelayCommand)_viewModel.SendMessageCommand).ExecuteAsync();
                    }
                    catch (Exception ex)
                    {
                        _viewModel.Messages.Add(new ChatMessageViewModel
                        {
                            Message = $"Error: {ex.Message}",
                            IsUser = false
                        });
                    }

                    // Only process and scroll to bottom if there's content and no error
                    ScrollToBottom();
                }
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Opens the double-clicked history entry. It closes the sidebar, loads the chat into the
        /// view model, scrolls to the newest message, and applies the entry's stored config if it
        /// has one.
        /// </summary>
        private async void HistoryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel == null) return;

            // The as-cast yields null when nothing is selected, and then the handler does nothing.
            var selectedItem = HistoryList.SelectedItem as AIStudio.Models.Database.ChatHistory;
            if (selectedItem != null)
            {
                try
                {
                    // Close history view first
                    CloseHistory();

                    await _viewModel.LoadChat(selectedItem.Id);
                    // Returns to the UI thread after loading, before the list is scrolled and the
                    // controls are set.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    
                    // Scroll to bottom to show the latest messages
                    if (ChatHistory.Items.Count > 0)
                    {
                        // Index Count - 1 is the newest message, since the count was just checked
                        // to be above 0.
                        ChatHistory.ScrollIntoView(ChatHistory.Items[ChatHistory.Items.Count - 1]);
                    }
                    
                    // Optionally load config
                    if (selectedItem.Config != null)
                    {
                        // An entry without a config keeps the current settings.
                        LoadConfig(selectedItem.Config);
                    }
                }
                catch (Exception ex)
                {
                    ShowError("Failed to open the chat", ex);
                }
            }
        }

        private void MessageInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Control+Enter sends; Enter without Control is not handled here.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The send handler ignores both arguments, so a fresh RoutedEventArgs is enough.
                SendButton_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing before the view model exists.
            _viewModel?.CancelGeneration();
        }

        /// <summary>
        /// Must run after _viewModel is assigned, because each binding captures the current view
        /// model as its Source.
        /// </summary>
        private void SetupBindings()
        {
            // Bind sliders
            BindSlider(TemperatureSlider, "Temperature");
            BindSlider(TopPSlider, "TopP");
            BindSlider(FrequencyPenaltySlider, "FrequencyPenalty");
            BindSlider(PresencePenaltySlider, "PresencePenalty");

            // Bind text boxes
            BindTextBox(SystemPromptTextBox, "SystemPrompt");
            BindTextBox(ContextLengthTextBox, "MaxContextLength");
            BindTextBox(ContextMessageCountTextBox, "ContextMessageCount");

            // Bind checkbox
            BindCheckBox(StreamResponseCheckBox, "EnableStreaming");
        }

        /// <summary>
        /// PropertyChanged means every slider move writes to the view model at once, not on lost
        /// focus.
        /// </summary>
        private void BindSlider(Slider slider, string propertyName)
        {
            var binding = new Binding(propertyName)
            {
                Source = _viewModel,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            slider.SetBinding(Slider.ValueProperty, binding);
        }

        /// <summary>
        /// For int properties such as MaxContextLength, WPF converts the text. Text that does not
        /// convert leaves the source value unchanged.
        /// </summary>
        private void BindTextBox(TextBox textBox, string propertyName)
        {
            var binding = new Binding(propertyName)
            {
                Source = _viewModel,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            textBox.SetBinding(TextBox.TextProperty, binding);
        }

        /// <summary>
        /// TwoWay keeps the checkbox and EnableStreaming in step in both directions.
        /// </summary>
        private void BindCheckBox(CheckBox checkBox, string propertyName)
        {
            var binding = new Binding(propertyName)
            {
                Source = _viewModel,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            checkBox.SetBinding(CheckBox.IsCheckedProperty, binding);
        }

        /// <summary>
        /// Each wheel notch scrolls three lines, whatever the size of Delta. A Delta of 0 takes the
        /// downward branch.
        /// </summary>
        private void ChatScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Adjust this value to control scroll speed (3 lines per wheel click)
                if (e.Delta > 0)
                {
                    scrollViewer.LineUp();
                    scrollViewer.LineUp();
                    scrollViewer.LineUp();
                }
                else
                {
                    scrollViewer.LineDown();
                    scrollViewer.LineDown();
                    scrollViewer.LineDown();
                }
                // Marks the event handled so the default wheel scrolling, including that of nested
                // lists, does not add to the three lines.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Entry point for sending a prompt from outside this control. It puts the prompt in the
        /// input box and calls the send handler with null arguments. The handler is async void, so
        /// this returns once the handler reaches its first await, not when the reply is done.
        /// </summary>
        public async Task SendAIPromptAsync(string prompt)
        {
            // A null or empty prompt is ignored and the input box is not touched.
            if (string.IsNullOrEmpty(prompt))
                return;

            // Set the input text
            MessageInput.Text = prompt;
            
            // Simulate sending the message by invoking the send button click
            SendButton_Click(null, null);
        }

        /// <summary>
        /// Deletes a history entry after a Yes/No confirmation, then reloads the current history
        /// page. A sender that is not a Button, or a DataContext of another type, makes the cast
        /// throw, and the failure is shown.
        /// </summary>
        private async void DeleteHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;

            try
            {
                // Get the chat history item from the button's DataContext
                var chatItem = (AIStudio.Models.Database.ChatHistory)((Button)sender).DataContext;

                // Show confirmation dialog
                var result = MessageBox.Show(
                    "Are you sure you want to delete this chat history?",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Any answer other than Yes leaves the entry in place.
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // Delete the chat history
                    await _viewModel.DeleteChatAsync(chatItem.Id);

                    // Refresh the history list
                    UpdateHistoryList();
                }
            }
            catch (Exception ex)
            {
                ShowError("Failed to delete the chat", ex);
            }
        }

        /// <summary>
        /// Appends to the view model's InputText rather than to the box directly, and does nothing
        /// before the view model exists. Example: an empty input plus "abc" gives "abc", while "x"
        /// plus "abc" gives "x", a newline, then "abc".
        /// </summary>
        public void AppendToInput(string text)
        {
            if (_viewModel != null)
            {
                // If the input already has content, add a newline before appending
                _viewModel.InputText += (string.IsNullOrEmpty(_viewModel.InputText) ? "" : "\n") + text;
            }
        }

        /// <summary>
        /// The static event may be raised on any thread, so the work is moved to the UI thread. The
        /// model map is rebuilt and only the model list is refilled. The previous model is
        /// reselected if the provider still lists it; otherwise the first model is kept.
        /// </summary>
        private void AIProviderConfig_ConfigurationChanged(object? sender, EventArgs e)
        {
            // Update UI on main thread
            TaskExtensions.FireAndForget(ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                
                // Update provider models dictionary
                _providerModels = AIProviderConfig.ProviderModels
                    .ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value.ToList());

                // Save current selections
                var currentProvider = (ProviderComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
                // Both names are captured before UpdateModelOptions resets the model selection to
                // the first item.
                var currentModel = (ModelComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();

                // Refresh provider list while maintaining selection
                if (currentProvider != null)
                {
                    // Selects index 0, which the model handler writes into the view model, before
                    // the previous model is restored below.
                    UpdateModelOptions();

                    // Re-select model if it's still valid
                    if (currentModel != null)
                    {
                        var modelItem = ModelComboBox.Items.Cast<ComboBoxItem>()
                            .FirstOrDefault(x => x.Content.ToString() == currentModel);
                        if (modelItem != null)
                        {
                            ModelComboBox.SelectedItem = modelItem;
                        }
                    }
                }
            }).Task);
        }

        /// <summary>
        /// The static event holds the control while subscribed, so the finalizer cannot run
        /// before this; the tool window calls it when it is disposed.
        /// </summary>
        public void Dispose()
        {
            // Must run for the control to become collectable, since the static event holds a
            // reference to it.
            AIProviderConfig.ConfigurationChanged -= AIProviderConfig_ConfigurationChanged;
        }

        /// <summary>
        /// Removes the same handler as Dispose does.
        /// </summary>
        ~AIChatWindowControl()
        {
            // Clean up event subscription
            AIProviderConfig.ConfigurationChanged -= AIProviderConfig_ConfigurationChanged;
        }
    }
}
