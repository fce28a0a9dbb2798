/*
 * Proxy kinds, each carrying a human-readable Description attribute.
 */
using System.ComponentModel;

namespace AIStudio.Options.Core
{
    public enum ProxyType
    {
        [Description("No proxy")]
        None,

        [Description("HTTP proxy")]
        HTTP,

        [Description("SOCKS proxy")]
        SOCKS
    }
}
