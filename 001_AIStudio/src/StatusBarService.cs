/*
 * Shows and clears a progress bar in the Visual Studio status bar. It keeps the cookie the shell
 * returns, so repeated ShowProgress calls update one bar until Clear ends it.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;

public class StatusBarService
{
    private readonly IVsStatusbar _statusBar;
    private uint _progressCookie;

    public StatusBarService(IVsStatusbar statusBar)
    {
        _statusBar = statusBar;
    }

    public void ShowProgress(string text, int completed, int total)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        _statusBar.Progress(ref _progressCookie, 1, text, (uint)completed, (uint)total);
    }

    /// <summary>
    /// Ends the bar, clears the text and unfreezes the status bar if frozen; resetting the cookie
    /// to 0 makes the next ShowProgress start a new bar.
    /// </summary>
    public void Clear()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        _statusBar.Progress(ref _progressCookie, 0, "", 0, 0);
        _statusBar.Clear();
        // Ensure the status bar is not frozen
        _statusBar.IsFrozen(out int isFrozen);
        if (isFrozen != 0)
        {
            _statusBar.FreezeOutput(0);
        }
        _progressCookie = 0;
    }
}
