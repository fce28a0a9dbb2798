/*
 * Asynchronous logging contract with general information, warning and error entries plus
 * provider-specific entries that trace an HTTP exchange: the request, the response or error
 * response, and each streamed chunk until the stream ends.
 */
using System.Threading.Tasks;

namespace AIStudio.Services.Core
{
    public interface ILogService
    {
        Task LogInformationAsync(string message);
        Task LogWarningAsync(string message);
        Task LogErrorAsync(string message);
        Task LogErrorAsync(string message, System.Exception ex);
        
        Task LogRequestAsync(string provider, string url, string headers, string content);
        
        Task LogResponseAsync(string provider, string statusCode, string content);
        
        Task LogStreamChunkAsync(string provider, string chunk);
        
        Task LogStreamEndAsync(string provider);

        Task LogErrorResponseAsync(string provider, string statusCode, string errorContent);
    }
}
