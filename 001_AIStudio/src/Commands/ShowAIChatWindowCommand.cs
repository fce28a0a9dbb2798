/*
 * Registers a menu command that opens the AI chat tool window. InitializeAsync, run once by the
 * package, adds the command on the UI thread and then sets Instance, which Execute reads to reach
 * the package. Execute finds or creates the window, shows its frame, and reports any failure in a
 * message box.
 */
using System;
using AIStudio.ToolWindows;
using System.ComponentModel.Design;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Threading.Tasks;

namespace AIStudio.Commands
{
    internal sealed class ShowAIChatWindowCommand
    {
        private readonly AsyncPackage package;

        private ShowAIChatWindowCommand(AsyncPackage package)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Getting the menu command service and calling AddCommand happen on the UI thread,
            // which Execute also asserts.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            OleMenuCommandService commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Without the service the command is never registered and Instance stays null.
            if (commandService == null)
                return;

            CommandID menuCommandID = new CommandID(PackageGuids.guidAIStudioPackageCmdSet, PackageIds.ShowAIChatWindowCommandId);
            MenuCommand menuItem = new MenuCommand(Execute, menuCommandID);
            commandService.AddCommand(menuItem);

            Instance = new ShowAIChatWindowCommand(package);
        }

        public static ShowAIChatWindowCommand Instance
        {
            get;
            private set;
        }

        private static void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                var package = Instance?.package;
                if (package == null)
                    return;

                // Instance id 0 with create set to true returns the single chat window, building
                // it on first use.
                ToolWindowPane window = package.FindToolWindow(typeof(AIChatWindow), 0, true);
                if (window?.Frame == null)
                    throw new NotSupportedException("Cannot create tool window");

                // A failing result from Show becomes an exception, so it reaches the message box
                // below.
                ErrorHandler.ThrowOnFailure(((IVsWindowFrame)window.Frame).Show());
            }
            catch (Exception ex)
            {
                VsShellUtilities.ShowMessageBox(
                    Instance?.package,
                    "Error showing chat window: " + ex.Message,
                    "AI Studio",
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }
}
