using System;
using System.Collections.Generic;
using System.Linq;
using AIStudio.Options;

namespace AIStudio.Models
{
    /// <summary>
    /// Global configuration for AI providers and models
    /// </summary>
    public static class AIProviderConfig
    {
        /// <summary>
        /// Default models for each provider if not configured
        /// </summary>
        private static readonly Dictionary<AIProvider, string> _defaultModels = new Dictionary<AIProvider, string>
        {
            [AIProvider.OpenAI] = "gpt-4o-mini,gpt-4o,o1-preview,o1-mini",
            [AIProvider.Anthropic] = "claude-3-5-sonnet-20241022,claude-3-opus-20240229,claude-3-5-haiku-20241022",
            [AIProvider.Google] = "gemini-exp-1206,gemini-1.5-pro-latest,gemini-exp-1114,gemini-1.5-flash-latest"
        };

        /// <summary>
        /// Options come either directly or lazily from the package; _initializationAttempted stops
        /// a repeated lazy lookup.
        /// </summary>
        private static GeneralOptions _options;
        private static AIStudioPackage _package;
        private static bool _initializationAttempted;

        /// <summary>
        /// Event raised when AI provider configuration changes
        /// </summary>
        public static event EventHandler ConfigurationChanged;

        /// <summary>
        /// Initializes AIProviderConfig with GeneralOptions instance
        /// </summary>
        /// <param name="options">GeneralOptions instance</param>
        public static void Initialize(GeneralOptions options)
        {
            // 如果已经有 options，先取消之前的事件订阅
            if (_options != null)
            {
                // Unsubscribes from the previous options, so calling Initialize again does not
                // leave duplicate handlers.
                _options.PropertyChanged -= Options_PropertyChanged;
            }

            _options = options;
            // Marks initialization as done, so GetOptions will not replace this value from the
            // package.
            _initializationAttempted = true;

            // 订阅新 options 的事件
            if (_options != null)
            {
                _options.PropertyChanged += Options_PropertyChanged;
            }

            // 触发配置变更事件
            OnConfigurationChanged();
        }

        private static void Options_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to the three model-list properties raise ConfigurationChanged; other
            // option changes are ignored here.
            if (e.PropertyName == nameof(GeneralOptions.OpenAIModels) ||
                e.PropertyName == nameof(GeneralOptions.AnthropicModels) ||
                e.PropertyName == nameof(GeneralOptions.GoogleAIModels))
            {
                OnConfigurationChanged();
            }
        }

        private static void OnConfigurationChanged()
        {
            try
            {
                // The sender is null because the class is static; a subscriber's exception is
                // swallowed, which also stops later subscribers from being called.
                ConfigurationChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
                // 忽略事件处理异常
            }
        }

        /// <summary>
        /// Initializes AIProviderConfig with AIStudioPackage instance (deferred initialization)
        /// </summary>
        /// <param name="package">AIStudioPackage instance</param>
        public static void Initialize(AIStudioPackage package)
        {
            // Options are not read here; GetOptions fetches them from the package on first use.
            _package = package;
            // Clearing the flag lets the lazy branch in GetOptions run once.
            _initializationAttempted = false;
        }

        /// <summary>
        /// Returns null when no options are available; callers then fall back to the built-in model
        /// lists.
        /// </summary>
        private static GeneralOptions GetOptions()
        {
            // 尝试延迟初始化
            if (!_initializationAttempted)
            {
                try
                {
                    if (_options == null && _package != null)
                    {
                        _options = _package.GeneralOptions;
                        if (_options != null)
                        {
                            _options.PropertyChanged += Options_PropertyChanged;
                        }
                    }
                }
                catch (Exception)
                {
                    // 如果延迟初始化失败，忽略异常
                    _options = null;
                }
                // Set even after a failure, so a failed lookup is not retried.
                _initializationAttempted = true;
            }
            return _options;
        }

        private static IReadOnlyList<string> GetProviderModels(AIProvider provider)
        {
            var options = GetOptions();
            if (options == null)
            {
                // Built-in lists are comma-separated, e.g. "a, b" becomes ["a", "b"].
                return _defaultModels[provider]
                    .Split(',')
                    .Select(m => m.Trim())
                    .ToList();
            }

            // An enum value with no case here throws, and so does ProviderModels when it loops
            // over every value.
            string modelsString = provider switch
            {
                AIProvider.OpenAI => options.OpenAIModels,
                AIProvider.Anthropic => options.AnthropicModels,
                AIProvider.Google => options.GoogleAIModels,
                _ => throw new ArgumentException($"Invalid provider: {provider}")
            };

            // If user hasn't set custom models, use defaults
            if (string.IsNullOrWhiteSpace(modelsString))
            {
                // Blank or whitespace-only settings fall back to defaults; a value like "x,,y"
                // still yields an empty entry.
                modelsString = _defaultModels[provider];
            }

            // Split comma-separated string into list and trim whitespace
            return modelsString.Split(',')
                             .Select(m => m.Trim())
                             .ToList();
        }

        /// <summary>
        /// Available providers and their supported models
        /// </summary>
        public static IReadOnlyDictionary<AIProvider, IReadOnlyList<string>> ProviderModels
        {
            // A new dictionary is built on each read, so later option changes appear on the next
            // access.
            get
            {
                var result = new Dictionary<AIProvider, IReadOnlyList<string>>();
                foreach (AIProvider provider in Enum.GetValues(typeof(AIProvider)))
                {
                    result[provider] = GetProviderModels(provider);
                }
                return result;
            }
        }

        /// <summary>
        /// Default provider name
        /// </summary>
        public static string DefaultProvider => AIProvider.OpenAI.ToString();

        /// <summary>
        /// Default model name (first model of the default provider)
        /// </summary>
        public static string DefaultModel => GetProviderModels(AIProvider.OpenAI)[0];

        /// <summary>
        /// Gets available models for a specific provider
        /// </summary>
        /// <param name="provider">AI provider</param>
        /// <returns>List of available models</returns>
        public static IReadOnlyList<string> GetModels(AIProvider provider)
        {
            return GetProviderModels(provider);
        }

        /// <summary>
        /// Gets available models for a specific provider name
        /// </summary>
        /// <param name="provider">Provider name</param>
        /// <returns>List of available models</returns>
        public static IReadOnlyList<string> GetModels(string provider)
        {
            // The match ignores case, so "openai" resolves to OpenAI. Numeric strings also parse,
            // even if they match no named value.
            if (Enum.TryParse<AIProvider>(provider, true, out var aiProvider))
            {
                return GetModels(aiProvider);
            }
            throw new ArgumentException($"Invalid provider: {provider}");
        }

        /// <summary>
        /// Checks if the provider name is valid
        /// </summary>
        /// <param name="provider">Provider name to validate</param>
        /// <returns>True if valid, false otherwise</returns>
        public static bool IsValidProvider(string provider)
        {
            return Enum.TryParse<AIProvider>(provider, true, out _);
        }

        /// <summary>
        /// Checks if the model name is valid for a given provider
        /// </summary>
        /// <param name="provider">Provider name</param>
        /// <param name="model">Model name to validate</param>
        /// <returns>True if valid, false otherwise</returns>
        public static bool IsValidModel(string provider, string model)
        {
            if (Enum.TryParse<AIProvider>(provider, true, out var aiProvider))
            {
                // Model names are compared exactly, including case, against the trimmed list
                // entries.
                return GetProviderModels(aiProvider).Contains(model);
            }
            return false;
        }

        /// <summary>
        /// Gets the default model for a given provider
        /// </summary>
        /// <param name="provider">Provider name</param>
        /// <returns>Default model name</returns>
        public static string GetDefaultModel(string provider)
        {
            if (Enum.TryParse<AIProvider>(provider, true, out var aiProvider))
            {
                // The first entry of the configured list is treated as the provider's default.
                return GetProviderModels(aiProvider)[0];
            }
            throw new ArgumentException($"Invalid provider: {provider}");
        }
    }
}
