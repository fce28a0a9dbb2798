/*
 * Options page that shows settings for three AI providers (OpenAI, Anthropic, Google), a proxy,
 * logging and a timeout as flat property-grid properties. Each provider and proxy property reads
 * and writes a private ApiProviderOptions or ProxyOptions object, so the trimming and slash
 * removal in ApiProviderOptions apply. Each setter raises PropertyChanged only when the new value
 * differs from the stored one, and the menu-item editor listens for the three model-list
 * properties. FormatPrompt goes from the page's site to the package and its PromptOptions page,
 * and fills the first enabled menu item's template with the selected text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AIStudio.Options.Core;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace AIStudio.Options
{
    public class GeneralOptions : DialogPage, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName would fill in the name, but every setter here passes nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Configuration objects
        private readonly ApiProviderOptions _openAI;
        /// <summary>
        /// Created once in the constructor and never replaced; the flat properties below read and
        /// write through these objects.
        /// </summary>
        private readonly ApiProviderOptions _anthropic;
        private readonly ApiProviderOptions _google;
        private readonly ProxyOptions _proxy;
        private readonly PromptOptions _prompts;
        /// <summary>
        /// Defaults to 30. The setter stores any int, including zero or negative values, without a
        /// range check.
        /// </summary>
        private int _timeoutSeconds = 30;
        private bool _enableLogging = false;
        private bool _useCustomHeaders = false;
        private readonly Dictionary<string, string> _customHeaders = new Dictionary<string, string>();
        /// <summary>
        /// Starts at the enum's zero value until it is set.
        /// </summary>
        private LogLevel _logLevel;

        public GeneralOptions()
        {
            // These default base URLs end in "/" and are stored as given, because the
            // ApiProviderOptions constructor bypasses the BaseUrl setter. Only URLs set later
            // through the property lose the slash.
            _openAI = new ApiProviderOptions("https://api.openai.com/v1/", null, 
                "gpt-4o-mini,gpt-4o,o1-preview,o1-mini");
            // Only Anthropic receives a default version; OpenAI and Google pass null.
            _anthropic = new ApiProviderOptions("https://api.anthropic.com/v1/", "2023-06-01", 
                "claude-3-5-sonnet-20241022,claude-3-opus-20240229,claude-3-5-haiku-20241022");
            _google = new ApiProviderOptions("https://generativelanguage.googleapis.com/v1beta/", null, 
                "gemini-exp-1206,gemini-1.5-pro-latest,gemini-exp-1114,gemini-1.5-flash-latest");
            _proxy = new ProxyOptions();
            _prompts = new PromptOptions();
        }

        [Category("OpenAI")]
        [DisplayName("API Base URL")]
        [Description("OpenAI API endpoint URL")]
        public string OpenAIApiBaseUrl
        {
            get => _openAI.BaseUrl;
            set
            {
                if (_openAI.BaseUrl != value)
                {
                    _openAI.BaseUrl = value;
                    OnPropertyChanged(nameof(OpenAIApiBaseUrl));
                }
            }
        }

        [Category("OpenAI")]
        [DisplayName("API Key")]
        [Description("OpenAI API authentication key")]
        [PasswordPropertyText(true)]
        public string OpenAIApiKey
        {
            get => _openAI.ApiKey;
            set
            {
                // Likewise " key " compared with a stored "key" raises the event, although
                // trimming leaves the stored key unchanged.
                if (_openAI.ApiKey != value)
                {
                    _openAI.ApiKey = value;
                    OnPropertyChanged(nameof(OpenAIApiKey));
                }
            }
        }

        [Category("OpenAI")]
        [DisplayName("Organization ID")]
        [Description("Optional OpenAI organization identifier")]
        public string OpenAIOrganizationId
        {
            get => _openAI.OrganizationId;
            set
            {
                if (_openAI.OrganizationId != value)
                {
                    _openAI.OrganizationId = value;
                    OnPropertyChanged(nameof(OpenAIOrganizationId));
                }
            }
        }

        [Category("OpenAI")]
        [DisplayName("Available Models")]
        [Description("Comma-separated list of available models")]
        public string OpenAIModels
        {
            get => _openAI.Models;
            set
            {
                // This is one of the three properties the menu-item editor watches to refresh its
                // model combo box.
                if (_openAI.Models != value)
                {
                    _openAI.Models = value;
                    OnPropertyChanged(nameof(OpenAIModels));
                }
            }
        }

        [Category("Anthropic")]
        [DisplayName("API Base URL")]
        [Description("Anthropic API endpoint URL")]
        public string AnthropicApiBaseUrl
        {
            get => _anthropic.BaseUrl;
            set
            {
                if (_anthropic.BaseUrl != value)
                {
                    _anthropic.BaseUrl = value;
                    OnPropertyChanged(nameof(AnthropicApiBaseUrl));
                }
            }
        }

        [Category("Anthropic")]
        [DisplayName("API Key")]
        [Description("Anthropic API authentication key")]
        [PasswordPropertyText(true)]
        public string AnthropicApiKey
        {
            get => _anthropic.ApiKey;
            set
            {
                if (_anthropic.ApiKey != value)
                {
                    _anthropic.ApiKey = value;
                    OnPropertyChanged(nameof(AnthropicApiKey));
                }
            }
        }

        [Category("Anthropic")]
        [DisplayName("API Version")]
        [Description("Anthropic API version")]
        public string AnthropicVersion
        {
            // The version string is trimmed by ApiProviderOptions. An empty value is stored as
            // empty, not as null.
            get => _anthropic.Version;
            set
            {
                if (_anthropic.Version != value)
                {
                    _anthropic.Version = value;
                    OnPropertyChanged(nameof(AnthropicVersion));
                }
            }
        }

        [Category("Anthropic")]
        [DisplayName("Available Models")]
        [Description("Comma-separated list of available models")]
        public string AnthropicModels
        {
            get => _anthropic.Models;
            set
            {
                if (_anthropic.Models != value)
                {
                    // Changing this list notifies the editor control, which rebuilds its model
                    // items and keeps the current model only if it is still listed.
                    _anthropic.Models = value;
                    OnPropertyChanged(nameof(AnthropicModels));
                }
            }
        }

        [Category("Google")]
        [DisplayName("API Base URL")]
        [Description("Google AI API endpoint URL")]
        public string GoogleAIApiBaseUrl
        {
            get => _google.BaseUrl;
            set
            {
                if (_google.BaseUrl != value)
                {
                    _google.BaseUrl = value;
                    OnPropertyChanged(nameof(GoogleAIApiBaseUrl));
                }
            }
        }

        [Category("Google")]
        [DisplayName("API Key")]
        [Description("Google AI API key")]
        [PasswordPropertyText(true)]
        public string GoogleAIApiKey
        {
            get => _google.ApiKey;
            set
            {
                if (_google.ApiKey != value)
                {
                    _google.ApiKey = value;
                    OnPropertyChanged(nameof(GoogleAIApiKey));
                }
            }
        }

        [Category("Google")]
        [DisplayName("Available Models")]
        [Description("Comma-separated list of available models")]
        public string GoogleAIModels
        {
            get => _google.Models;
            set
            {
                if (_google.Models != value)
                {
                    // The Google model list is the third property watched by the editor control.
                    _google.Models = value;
                    OnPropertyChanged(nameof(GoogleAIModels));
                }
            }
        }

        [Category("Proxy")]
        [DisplayName("Proxy Type")]
        [Description("Type of proxy to use")]
        public ProxyType ProxyType
        {
            get => _proxy.Type;
            set
            {
                if (_proxy.Type != value)
                {
                    // Proxy values are stored in the ProxyOptions object and compared with what it
                    // returns.
                    _proxy.Type = value;
                    OnPropertyChanged(nameof(ProxyType));
                }
            }
        }

        [Category("Proxy")]
        [DisplayName("Host")]
        [Description("Proxy server host address")]
        public string ProxyHost
        {
            get => _proxy.Host;
            set
            {
                if (_proxy.Host != value)
                {
                    _proxy.Host = value;
                    OnPropertyChanged(nameof(ProxyHost));
                }
            }
        }

        [Category("Proxy")]
        [DisplayName("Port")]
        [Description("Proxy server port number")]
        public int ProxyPort
        {
            // The port is passed to ProxyOptions with no range check in this setter.
            get => _proxy.Port;
            set
            {
                if (_proxy.Port != value)
                {
                    _proxy.Port = value;
                    OnPropertyChanged(nameof(ProxyPort));
                }
            }
        }

        [Category("Proxy")]
        [DisplayName("Username")]
        [Description("Optional proxy authentication username")]
        public string ProxyUsername
        {
            get => _proxy.Username;
            set
            {
                if (_proxy.Username != value)
                {
                    _proxy.Username = value;
                    OnPropertyChanged(nameof(ProxyUsername));
                }
            }
        }

        [Category("Proxy")]
        [DisplayName("Password")]
        [Description("Optional proxy authentication password")]
        [PasswordPropertyText(true)]
        public string ProxyPassword
        {
            get => _proxy.Password;
            set
            {
                if (_proxy.Password != value)
                {
                    _proxy.Password = value;
                    OnPropertyChanged(nameof(ProxyPassword));
                }
            }
        }

        [Category("Advanced")]
        [DisplayName("Enable Logging")]
        [Description("Enable request/response logging")]
        public bool EnableLogging
        {
            get => _enableLogging;
            set
            {
                // Like every setter here, it fires PropertyChanged only on an actual change.
                if (_enableLogging != value)
                {
                    _enableLogging = value;
                    OnPropertyChanged(nameof(EnableLogging));
                }
            }
        }

        [Category("Advanced")]
        [DisplayName("Log Level")]
        [Description("Choose between simple or detailed logging")]
        public LogLevel LogLevel
        {
            get => _logLevel;
            set
            {
                if (_logLevel != value)
                {
                    _logLevel = value;
                    OnPropertyChanged(nameof(LogLevel));
                }
            }
        }

        [Category("Advanced")]
        [DisplayName("Timeout (seconds)")]
        [Description("Request timeout in seconds")]
        public int TimeoutSeconds
        {
            get => _timeoutSeconds;
            set
            {
                if (_timeoutSeconds != value)
                {
                    _timeoutSeconds = value;
                    OnPropertyChanged(nameof(TimeoutSeconds));
                }
            }
        }

        /// <summary>
        /// Both flags are computed by ProxyOptions, not stored on this page, and no change
        /// notification is raised for them.
        /// </summary>
        public bool IsProxyConfigured => _proxy.IsConfigured;
        public bool HasProxyCredentials => _proxy.HasCredentials;

        /// <summary>
        /// Each lookup below can fail and fall back to returning selectedText unchanged, so the
        /// caller always gets a string back.
        /// </summary>
        public string FormatPrompt(string selectedText)
        {
            // Make sure the shell service is available
            if (!(Site.GetService(typeof(SVsShell)) is IVsShell shell))
            {
                return selectedText;
            }

            // Get Package instance
            if (!(GetService(typeof(AIStudioPackage)) is AIStudioPackage package))
            {
                return selectedText;
            }

            // Get PromptOptions page
            if (!(package.GetDialogPage(typeof(PromptOptions)) is PromptOptions promptOptions) || 
                promptOptions.MenuItems == null || !promptOptions.MenuItems.Any())
            {
                return selectedText;
            }

            // Get the first enabled menu item
            var menuItem = promptOptions.MenuItems.FirstOrDefault(x => x.IsEnabled);
            if (menuItem == null)
            {
                return selectedText;
            }

            // Replace {code} placeholder with selected text
            return menuItem.Prompt.Replace("{code}", selectedText);
        }
    }
}
