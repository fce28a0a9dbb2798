/*
 * Writes the extension's diagnostic messages to its own Visual Studio Output window pane. Each
 * public method first checks the live EnableLogging option and formats a tagged line. Request,
 * response and stream calls also pick a short or detailed form from LogLevel. All output goes
 * through WriteToOutputWindowAsync, which creates the pane on first use and stamps each line with
 * a UTC timestamp to the millisecond. One chunk counter is shared by every stream and is reset by
 * LogStreamEndAsync.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using AIStudio.Options;

namespace AIStudio.Services.Core
{
    public class LogService : ILogService
    {
        private readonly AIStudioPackage _package;
        private IVsOutputWindowPane _outputPane;
        /// <summary>
        /// Identifies the pane; the same value is used first to create it and then to fetch it.
        /// </summary>
        private readonly Guid _outputPaneGuid = new Guid("51C4F6E5-7F4A-4BA5-BC6B-E91E2E5F9E62");
        /// <summary>
        /// Set only after the output window service was found; while false, every write tries
        /// initialization again.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Counts chunks since the last LogStreamEndAsync, whichever provider sent them, so
        /// concurrent streams add to one count.
        /// </summary>
        private int _streamChunkCount;

        public LogService(AIStudioPackage package)
        {
            _package = package;
        }

        public bool EnableLogging => _package.GeneralOptions.EnableLogging;

        /// <summary>
        /// Needs the UI thread to use the output window service; the two CreatePane flags make the
        /// pane visible at first and clear it when a solution closes.
        /// </summary>
        private async Task InitializeOutputPaneAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var outputWindow = await _package.GetServiceAsync(typeof(SVsOutputWindow)) as IVsOutputWindow;
            if (outputWindow != null)
            {
                // Local copy, because C# does not allow a readonly field to be passed by ref
                // outside the constructor.
                var guid = _outputPaneGuid;
                outputWindow.CreatePane(ref guid, "AI Studio", 1, 1);
                outputWindow.GetPane(ref guid, out _outputPane);
                _initialized = true;
            }
        }

        public async Task LogInformationAsync(string message)
        {
            // With logging off, the message is dropped before any formatting or thread switch.
            if (!_package.GeneralOptions.EnableLogging) return;
            await WriteToOutputWindowAsync($"[INFO] {message}\n");
        }

        public async Task LogWarningAsync(string message)
        {
            if (!_package.GeneralOptions.EnableLogging) return;
            await WriteToOutputWindowAsync($"[WARN] {message}\n");
        }

        public async Task LogErrorAsync(string message)
        {
            if (!_package.GeneralOptions.EnableLogging) return;
            await WriteToOutputWindowAsync($"[ERROR] {message}\n");
        }

        public async Task LogErrorAsync(string message, Exception ex)
        {
            if (!_package.GeneralOptions.EnableLogging) return;
            // The detailed form puts the message, the exception text and the stack trace on
            // separate lines; ex is dereferenced directly, so a null exception throws here.
            await WriteToOutputWindowAsync($"[ERROR] {message}\nException: {ex.Message}\nStackTrace: {ex.StackTrace}\n");
        }

        public async Task LogRequestAsync(string provider, string url, string headers, string content)
        {
            if (!_package.GeneralOptions.EnableLogging) return;

            // Basic level logs only the target URL; any other level also writes the
            // caller-supplied headers and body.
            if (_package.GeneralOptions.LogLevel == LogLevel.Basic)
            {
                await WriteToOutputWindowAsync($"[{provider}] Request to: {url}\n");
            }
            else
            {
                await WriteToOutputWindowAsync($"[{provider}] Request to: {url}\nHeaders: {headers}\nContent: {content}\n");
            }
        }

        public async Task LogResponseAsync(string provider, string statusCode, string content)
        {
            if (!_package.GeneralOptions.EnableLogging) return;

            if (_package.GeneralOptions.LogLevel == LogLevel.Basic)
            {
                await WriteToOutputWindowAsync($"[{provider}] Response: {statusCode}\n");
            }
            else
            {
                await WriteToOutputWindowAsync($"[{provider}] Response: {statusCode}\nContent: {content}\n");
            }
        }

        public async Task LogStreamChunkAsync(string provider, string chunk)
        {
            if (!_package.GeneralOptions.EnableLogging) return;

            // Incremented before the level check, so detailed lines are numbered from 1 and Basic
            // level can tell which chunk is the first.
            _streamChunkCount++;

            if (_package.GeneralOptions.LogLevel == LogLevel.Basic)
            {
                // Example: chunks 1, 2 and 3 at Basic level give a single "Stream started" line,
                // and LogStreamEndAsync then reports a total of 3.
                if (_streamChunkCount == 1)
                {
                    await WriteToOutputWindowAsync($"[{provider}] Stream started\n");
                }
            }
            else
            {
                await WriteToOutputWindowAsync($"[{provider}] Stream chunk #{_streamChunkCount}: {chunk}\n");
            }
        }

        public async Task LogStreamEndAsync(string provider)
        {
            if (!_package.GeneralOptions.EnableLogging) return;

            var message = _package.GeneralOptions.LogLevel == LogLevel.Basic ?
                $"[{provider}] Stream ended (total {_streamChunkCount} chunks)\n" :
                $"[{provider}] Stream completed. Total chunks: {_streamChunkCount}\n";

            await WriteToOutputWindowAsync(message);
            // Reset only after the total has been written; this line is not reached when logging
            // is off, so the count then carries into the next stream.
            _streamChunkCount = 0;
        }

        public async Task LogErrorResponseAsync(string provider, string statusCode, string errorContent)
        {
            if (!_package.GeneralOptions.EnableLogging) return;

            if (_package.GeneralOptions.LogLevel == LogLevel.Basic)
            {
                await WriteToOutputWindowAsync($"[{provider}] Error Response: {statusCode}\n");
            }
            else
            {
                await WriteToOutputWindowAsync($"[{provider}] Error Response: {statusCode}\nError Content: {errorContent}\n");
            }
        }

        private async Task WriteToOutputWindowAsync(string message)
        {
            try
            {
                // The pane is created lazily on the first write rather than in the constructor.
                if (!_initialized)
                {
                    await InitializeOutputPaneAsync();
                }

                // Switches again even after initialization, because the caller may still be on a
                // background thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // If the pane lookup failed, the message is silently lost; any other exception is
                // swallowed below, so logging never throws into callers.
                _outputPane?.OutputStringThreadSafe($"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] {message}");
            }
            catch (Exception ex)
            {
                // 如果输出窗口写入失败，不抛出异常
            }
        }
    }
}
