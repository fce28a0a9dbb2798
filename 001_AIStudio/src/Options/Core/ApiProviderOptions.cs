/*
 * Holds one AI provider's connection settings (base URL, key, organization, version and a
 * comma-separated model list) as strings annotated for a property grid. The setters normalize
 * input: the base URL loses its trailing slashes, the other values are trimmed, and null passes
 * through unchanged. The constructor writes its defaults straight to the fields, so those defaults
 * skip the normalization.
 */
using System.ComponentModel;

namespace AIStudio.Options.Core
{
    public class ApiProviderOptions
    {
        private string _baseUrl;
        private string _apiKey;
        private string _organizationId;
        private string _version;
        private string _models;

        [Category("API Settings")]
        [DisplayName("Base URL")]
        [Description("API endpoint base URL")]
        public string BaseUrl
        {
            get => _baseUrl;
            set => _baseUrl = value?.TrimEnd('/');
        }

        [Category("API Settings")]
        [DisplayName("API Key")]
        [Description("API authentication key")]
        public string ApiKey
        {
            get => _apiKey;
            // Trim removes whitespace at both ends, so pasted keys such as " abc " are stored as
            // "abc".
            set => _apiKey = value?.Trim();
        }

        [Category("API Settings")]
        [DisplayName("Organization ID")]
        [Description("Optional organization identifier")]
        public string OrganizationId
        {
            get => _organizationId;
            set => _organizationId = value?.Trim();
        }

        [Category("API Settings")]
        [DisplayName("API Version")]
        [Description("Optional API version")]
        public string Version
        {
            get => _version;
            set => _version = value?.Trim();
        }

        [Category("Models")]
        [DisplayName("Available Models")]
        [Description("Comma-separated list of available models")]
        public string Models
        {
            get => _models;
            set => _models = value?.Trim();
        }

        /// <summary>
        /// A default base URL given here keeps its trailing slash, because it bypasses the BaseUrl
        /// setter until a value is set through the property.
        /// </summary>
        public ApiProviderOptions(string defaultBaseUrl = null, string defaultVersion = null, string defaultModels = null)
        {
            _baseUrl = defaultBaseUrl;
            _version = defaultVersion;
            _models = defaultModels;
        }
    }
}
