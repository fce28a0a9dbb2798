/*
 * Holds proxy settings shown in a property grid, trimming text input and deriving whether a usable
 * proxy and credentials are set.
 */
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;

namespace AIStudio.Options.Core
{
    public class ProxyOptions
    {
        private ProxyType _type;
        private string _host = "";
        private int _port;
        private string _username = "";
        private string _password = "";

        [Category("Proxy Settings")]
        [DisplayName("Proxy Type")]
        [Description("Type of proxy to use")]
        public ProxyType Type
        {
            get => _type;
            set => _type = value;
        }

        [Category("Proxy Settings")]
        [DisplayName("Host")]
        [Description("Proxy server host address")]
        public string Host
        {
            get => _host;
            // Trims surrounding spaces; null stays null, which IsConfigured treats as no host.
            set => _host = value?.Trim();
        }

        [Category("Proxy Settings")]
        [DisplayName("Port")]
        [Description("Proxy server port number")]
        public int Port
        {
            get => _port;
            set => _port = value;
        }

        [Category("Proxy Settings")]
        [DisplayName("Username")]
        [Description("Optional proxy authentication username")]
        public string Username
        {
            get => _username;
            set => _username = value?.Trim();
        }

        [Category("Proxy Settings")]
        [DisplayName("Password")]
        [Description("Optional proxy authentication password")]
        [PasswordPropertyText(true)]
        public string Password
        {
            get => _password;
            // Stored as given, without trimming, unlike Host and Username.
            set => _password = value;
        }

        /// <summary>
        /// Needs a type other than None, a non-empty host and a positive port; for example, Host "
        /// " trims to empty, so the result is false.
        /// </summary>
        public bool IsConfigured => 
            Type != ProxyType.None && 
            !string.IsNullOrEmpty(Host) && 
            Port > 0;

        /// <summary>
        /// True only when a proxy is configured and both username and password are non-empty.
        /// </summary>
        public bool HasCredentials => 
            IsConfigured && 
            !string.IsNullOrEmpty(Username) && 
            !string.IsNullOrEmpty(Password);
    }
}
