/*
 * WPF editor for a list of menu items plus one shared provider, model, max-token and temperature
 * setting. The menu items live in an ObservableCollection bound to the data grid. The provider and
 * model combo boxes are filled from AIProviderConfig. Most edits call the parent page's
 * SaveSettingsToStorage, but only after SetParentPage has supplied that page. Between Loaded and
 * Unloaded the control listens to the package's GeneralOptions, so a change to any provider's
 * model list refreshes the model combo box. GetSharedConfig checks and clamps the UI values before
 * returning them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIStudio.Models;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using DataGridCellEditEndingEventArgs = System.Windows.Controls.DataGridCellEditEndingEventArgs;
using DataGridRowEditEndingEventArgs = System.Windows.Controls.DataGridRowEditEndingEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Keyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace AIStudio.Options.Core
{
    public partial class MenuItemsEditorControl : UserControl
    {
        /// <summary>
        /// Bound as the grid's ItemsSource. LoadMenuItems refills it in place, so the binding never
        /// needs to be reset.
        /// </summary>
        private ObservableCollection<MenuItem> _menuItems;
        /// <summary>
        /// Null until SetParentPage is called. Every save goes through ?., so edits made before
        /// then are not persisted.
        /// </summary>
        private PromptOptions _parentPage;
        /// <summary>
        /// Re-entrancy guard. It is true while the model list is rebuilt after a GeneralOptions
        /// change, and notifications that arrive during that time are ignored.
        /// </summary>
        private bool _isUpdatingUI;
        /// <summary>
        /// Held only between Loaded and Unloaded, so the subscription can be removed again.
        /// </summary>
        private GeneralOptions _generalOptions;

        public MenuItemsEditorControl()
        {
            InitializeComponent();
            _menuItems = new ObservableCollection<MenuItem>();
            dataGrid.ItemsSource = _menuItems;
            // Selects the first provider and fills its models, so both boxes have content before
            // any shared config is loaded.
            InitializeProviderComboBox();
            
            dataGrid.CellEditEnding += DataGrid_CellEditEnding;
            dataGrid.RowEditEnding += DataGrid_RowEditEnding;

            // Subscribe to the Loaded event to safely acquire GeneralOptions after the package is fully initialized
            Loaded += MenuItemsEditorControl_Loaded;
            // Unsubscribe when the control is unloaded
            Unloaded += MenuItemsEditorControl_Unloaded;
        }

        private void MenuItemsEditorControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The package is looked up by its own type. If it is not found, nothing subscribes
                // and model lists are not refreshed when the options change.
                var package = AsyncPackage.GetGlobalService(typeof(AIStudioPackage)) as AIStudioPackage;
                if (package != null)
                {
                    _generalOptions = package.GeneralOptions;
                    _generalOptions.PropertyChanged += GeneralOptions_PropertyChanged;
                }
            }
            catch (Exception)
            {
                // All exceptions are ignored to avoid breaking the settings page
            }
        }

        private void MenuItemsEditorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_generalOptions != null)
            {
                // Detaching removes the reference that GeneralOptions holds to this control
                // through the handler. It also allows a later Loaded event to subscribe again
                // without doubling the handler.
                _generalOptions.PropertyChanged -= GeneralOptions_PropertyChanged;
                _generalOptions = null;
            }
        }

        private void GeneralOptions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_isUpdatingUI) return;

            // Only the three model-list properties trigger a refresh. Keys, URLs and the other
            // settings are ignored.
            if (e.PropertyName == nameof(GeneralOptions.OpenAIModels) ||
                e.PropertyName == nameof(GeneralOptions.AnthropicModels) ||
                e.PropertyName == nameof(GeneralOptions.GoogleAIModels))
            {
                // BeginInvoke queues the refresh on the control's dispatcher thread instead of
                // running it inside the notification.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The current selection is captured before UpdateModelComboBox clears the
                    // items, so the same model can be reselected by name if it is still listed.
                    var selectedProvider = (ProviderComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
                    var selectedModel = (ModelComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();

                    _isUpdatingUI = true;
                    try
                    {
                        // The provider text serves only as a null check. UpdateModelComboBox reads
                        // the provider from the combo box itself.
                        if (selectedProvider != null)
                        {
                            UpdateModelComboBox(selectedModel);
                        }
                    }
                    finally
                    {
                        _isUpdatingUI = false;
                    }
                }));
            }
        }

        private void InitializeProviderComboBox()
        {
            ProviderComboBox.Items.Clear();
            // One item per value in the order that Enum.GetValues returns. Each item's text is the
            // enum name, which is later compared as a string against AIProviderConfig and the
            // saved config.
            foreach (var provider in Enum.GetValues(typeof(AIProvider)))
            {
                ProviderComboBox.Items.Add(new ComboBoxItem { Content = provider.ToString() });
            }
            ProviderComboBox.SelectedIndex = 0;
            UpdateModelComboBox();
        }

        /// <summary>
        /// Rebuilds the model items for the selected provider. If the requested model is in the new
        /// list it is selected; otherwise the first model is selected. For example, asking for a
        /// model that was removed from the list selects index 0.
        /// </summary>
        private void UpdateModelComboBox(string selectedModel = null)
        {
            var currentItem = ProviderComboBox.SelectedItem as ComboBoxItem;
            if (currentItem == null) return;

            var provider = currentItem.Content.ToString();
            // The items are cleared before the provider check, so an unrecognized provider leaves
            // an empty list rather than stale models.
            ModelComboBox.Items.Clear();

            if (AIProviderConfig.IsValidProvider(provider))
            {
                var models = AIProviderConfig.GetModels(provider);
                foreach (var model in models)
                {
                    ModelComboBox.Items.Add(new ComboBoxItem { Content = model });
                }

                if (!string.IsNullOrEmpty(selectedModel))
                {
                    var modelToSelect = ModelComboBox.Items.Cast<ComboBoxItem>()
                        .FirstOrDefault(x => x.Content.ToString() == selectedModel);
                    if (modelToSelect != null)
                    {
                        ModelComboBox.SelectedItem = modelToSelect;
                    }
                    else if (ModelComboBox.Items.Count > 0)
                    {
                        ModelComboBox.SelectedIndex = 0;
                    }
                }
                else if (ModelComboBox.Items.Count > 0)
                {
                    ModelComboBox.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// A null config only resets the provider and model, and the text boxes keep whatever they
        /// hold. A provider name not in the list also resets them, but the token and temperature
        /// values are still applied.
        /// </summary>
        public void LoadSharedConfig(MenuItemsSharedConfig config)
        {
            if (config == null)
            {
                InitializeProviderComboBox();
                return;
            }

            var providerItem = ProviderComboBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(x => x.Content.ToString() == config.Provider);

            if (providerItem != null)
            {
                ProviderComboBox.SelectedItem = providerItem;
                UpdateModelComboBox(config.Model);
            }
            else
            {
                InitializeProviderComboBox();
            }

            MaxTokensTextBox.Text = config.MaxTokens.ToString();
            // The temperature is shown with one decimal, so 0.68 appears as "0.7". Both this
            // formatting and the parsing in GetSharedConfig use the current culture.
            TemperatureTextBox.Text = config.Temperature.ToString("F1");
        }

        /// <summary>
        /// Falls back to the default provider and model when the selection is missing or invalid.
        /// Unparsable text gives 4096 tokens and a temperature of 0.3. The values are then clamped
        /// to 1..32000 and 0.0..2.0; for example, "50000" becomes 32000 and "-1" becomes 1.
        /// </summary>
        public MenuItemsSharedConfig GetSharedConfig()
        {
            var provider = (ProviderComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
            var model = (ModelComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();

            if (!AIProviderConfig.IsValidProvider(provider))
            {
                provider = AIProviderConfig.DefaultProvider;
            }

            // The model is checked against the provider as it stands after the fallback, so
            // replacing an invalid provider also brings in that provider's default model.
            if (!AIProviderConfig.IsValidModel(provider, model))
            {
                model = AIProviderConfig.GetDefaultModel(provider);
            }

            if (!int.TryParse(MaxTokensTextBox.Text, out int maxTokens)) maxTokens = 4096;
            if (!double.TryParse(TemperatureTextBox.Text, out double temperature)) temperature = 0.3;

            maxTokens = Math.Max(1, Math.Min(maxTokens, 32000));
            temperature = Math.Max(0.0, Math.Min(temperature, 2.0));

            return new MenuItemsSharedConfig
            {
                Provider = provider,
                Model = model,
                MaxTokens = maxTokens,
                Temperature = temperature
            };
        }

        /// <summary>
        /// Switching provider rebuilds the models with no preferred one, so the first model is
        /// selected, and then saves.
        /// </summary>
        private void ProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateModelComboBox();
            _parentPage?.SaveSettingsToStorage();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // Handle Ctrl+Down for new line
            if (e.Key == Key.Down && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                // The caret is saved before Text is replaced, because assigning Text moves it. It
                // is then placed after the inserted break: caret 5 with "\r\n" becomes 7.
                var caretIndex = textBox.CaretIndex;
                textBox.Text = textBox.Text.Insert(caretIndex, Environment.NewLine);
                textBox.CaretIndex = caretIndex + Environment.NewLine.Length;
                return;
            }

            // Handle Enter key to commit changes
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // Force binding update
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // Commit DataGrid edit
                dataGrid.CommitEdit();
            }
        }

        /// <summary>
        /// Until this is called, no edit in the control is saved.
        /// </summary>
        public void SetParentPage(PromptOptions parentPage)
        {
            _parentPage = parentPage;
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cell edit ending logic without directly manipulating Items collection
            // Since binding with TwoWay mode is used, the DataGrid will automatically update _menuItems
        }

        private void DataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Row edit ending logic without directly manipulating Items collection
            // Similarly, DataGrid's binding mechanism will handle data updates
        }

        /// <summary>
        /// Null leaves the current list untouched. Otherwise the contents are replaced with the
        /// same MenuItem instances, so edits in the grid change the caller's objects.
        /// </summary>
        public void LoadMenuItems(IEnumerable<MenuItem> items)
        {
            if (items == null) return;
            
            _menuItems.Clear();
            foreach (var item in items)
            {
                _menuItems.Add(item);
            }
        }

        public List<MenuItem> GetMenuItems()
        {
            // A new list, so callers can add or remove entries without touching the grid. The
            // MenuItem objects themselves are shared.
            return new List<MenuItem>(_menuItems);
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // A new entry defaults to Insert output, unlike the ChatWindow default in MenuItem,
            // and has placeholder name and prompt text.
            var newItem = new MenuItem
            {
                Name = "新菜单项",
                Prompt = "请输入提示词",
                OutputMode = OutputMode.Insert,
                OutputPosition = OutputPosition.Below,
                EnableStreaming = true,
                IsEnabled = true
            };
            _menuItems.Add(newItem);
            
            // Save settings while preserving current selection
            _parentPage?.SaveSettingsToStorage();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = dataGrid.SelectedItem as MenuItem;
            // Without a selected MenuItem, the click does nothing and nothing is saved.
            if (selectedItem != null)
            {
                _menuItems.Remove(selectedItem);
                _parentPage?.SaveSettingsToStorage();
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Force binding source update
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // Save settings
                _parentPage?.SaveSettingsToStorage();
            }
        }

        private void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _parentPage?.SaveSettingsToStorage();
        }

        private void MaxTokensTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Out-of-range text is rewritten: below 1 becomes "1", above 32000 becomes
                // "32000", and non-numeric text such as "abc" becomes "2000". Empty text is left
                // alone so the field can be cleared and retyped, and GetSharedConfig then reads it
                // as 4096.
                if (int.TryParse(textBox.Text, out int value))
                {
                    if (value < 1) textBox.Text = "1";
                    else if (value > 32000) textBox.Text = "32000";
                }
                else if (!string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = "2000";
                }
                _parentPage?.SaveSettingsToStorage();
            }
        }

        private void TemperatureTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Same pattern for temperature: below 0 becomes "0.0", above 2 becomes "2.0", and
                // non-numeric text becomes "0.7". A lone "-" typed to start a negative number is
                // not parsable, so it is replaced by "0.7".
                if (double.TryParse(textBox.Text, out double value))
                {
                    if (value < 0.0) textBox.Text = "0.0";
                    else if (value > 2.0) textBox.Text = "2.0";
                }
                else if (!string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = "0.7";
                }
                _parentPage?.SaveSettingsToStorage();
            }
        }
    }
}
