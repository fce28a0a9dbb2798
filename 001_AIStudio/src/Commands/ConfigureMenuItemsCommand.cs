/*
 * Registers a Visual Studio menu command whose handler opens the package's PromptOptions options
 * page. InitializeAsync first switches to the main thread, then asks the package for the menu
 * command service and adds a command bound to the package's command set ID; if no
 * OleMenuCommandService is returned, nothing is registered.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace AIStudio.Commands
{
    internal sealed class ConfigureMenuItemsCommand
    {
        private readonly AsyncPackage package;

        private ConfigureMenuItemsCommand(AsyncPackage package)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService == null) return;

            // The ID must match the command set and ConfigureMenuItemsCommandId entry in the
            // package command table, or the menu item stays inert.
            var menuCommandID = new CommandID(PackageGuids.guidAIStudioPackageCmdSet, PackageIds.ConfigureMenuItemsCommandId);
            var menuItem = new MenuCommand(
                (s, e) => Execute(package),
                menuCommandID
            );
            commandService.AddCommand(menuItem); 
        }

        private static void Execute(AsyncPackage package)
        {
            // ShowOptionPage needs the UI thread, and this check throws if the handler ever runs
            // on another thread.
            ThreadHelper.ThrowIfNotOnUIThread();
            package.ShowOptionPage(typeof(Options.Core.PromptOptions));
        }
    }
}
