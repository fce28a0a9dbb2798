/*
 * Registers the extension package with Visual Studio and, once it loads in the background, sets up
 * its parts on the main thread. These are the options service, the provider configuration built
 * from the General options page, a log service, an output pane, the AI service factory and the
 * menu commands. The package also offers itself as a service and builds the chat tool window when
 * the shell asks for it. The provider configuration is rebuilt whenever a General option changes,
 * through a handler attached the first time GeneralOptions loads the page.
 */
namespace AIStudio;

using AIStudio.Commands;
using AIStudio.Models;
using AIStudio.Options;
using AIStudio.Options.Core;
using AIStudio.Services.AI;
using AIStudio.Services.AI.Core;
using AIStudio.Services.Core;
using AIStudio.ToolWindows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;

/// <summary>
/// Guids that identify the package and its command set; the package Guid matches PackageGuidString.
/// </summary>
internal static class PackageGuids
{
    public static readonly Guid guidAIStudioPackage = new Guid("b14149a3-e397-4c4d-a272-72056d35d53e");
    public static readonly Guid guidAIStudioPackageCmdSet = new Guid("b14149a3-e397-4c4d-a272-72056d35d54f");

}

/// <summary>
/// Loads in the background when either listed UI context becomes active, one of them being that a
/// solution exists. The options appear as two pages under AI Studio, and the chat window opens as a
/// tab in the document well.
/// </summary>
[PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
[Guid(AIStudioPackage.PackageGuidString)]
[ProvideOptionPage(typeof(GeneralOptions), "AI Studio", "General", 0, 0, true)]
[ProvideOptionPage(typeof(PromptOptions), "AI Studio", "Menu Items", 0, 0, true)]
[ProvideToolWindow(
    typeof(AIChatWindow),
    Style = VsDockStyle.Tabbed,
    Window = "DocumentWell"
)]
[ProvideMenuResource("Menus.ctmenu", 1)]
[ProvideService(typeof(AIStudioPackage))]
[ProvideAutoLoad("{ADFC4E64-0397-11D1-9F4E-00A0C911004F}", PackageAutoLoadFlags.BackgroundLoad)]
[ProvideAutoLoad(VSConstants.UICONTEXT.SolutionExists_string, PackageAutoLoadFlags.BackgroundLoad)]
public sealed class AIStudioPackage : AsyncPackage
{
    public const string PackageGuidString = "b14149a3-e397-4c4d-a272-72056d35d53e";
    private OptionsService optionsService;
    private EditorContextMenuCommands _editorContextMenuCommands;
    private GeneralOptions _generalOptions;
    private bool _isInitializingOptions;
    private LogService _logService;
    private AIServiceFactory _aiServiceFactory;

    /// <summary>
    /// Created on first read if no instance exists yet; InitializeAsync assigns its own instance,
    /// so reads after initialization return that one.
    /// </summary>
    public OptionsService OptionsService
    {
        get
        {
            if (optionsService == null)
            {
                optionsService = new OptionsService(this);
            }
            return optionsService;
        }
    }

    // For direct access to general options
    public GeneralOptions GeneralOptions
    {
        get
        {
            // The flag guards against reentry: a read that arrives while GetDialogPage is still
            // running gets null instead of starting a second load. If GetDialogPage returns null,
            // the next read tries again.
            if (_generalOptions == null && !_isInitializingOptions)
            {
                _isInitializingOptions = true;
                try
                {
                    // Always use GetDialogPage synchronously to avoid locking
                    _generalOptions = GetDialogPage(typeof(GeneralOptions)) as GeneralOptions;
                    if (_generalOptions != null)
                    {
                        // Reinitialize AIProviderConfig when options change
                        _generalOptions.PropertyChanged += (s, e) =>
                        {
                            AIProviderConfig.Initialize(_generalOptions);
                        };
                    }
                }
                finally
                {
                    _isInitializingOptions = false;
                }
            }
            return _generalOptions;
        }
    }


    #region Package Members

    protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
    {
        try
        {
            await base.InitializeAsync(cancellationToken, progress);
            // Offered as a service, as [ProvideService] declares, so the options pages can reach
            // the package through GetService.
            AddService(typeof(AIStudioPackage), (container, token, type) => Task.FromResult<object>(this), true);
            // The rest of initialization runs on the main thread, where the shell services below
            // are called.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            optionsService = new OptionsService(this);

            // Initialize AIProviderConfig with options
            AIProviderConfig.Initialize(GeneralOptions);
            _logService = new LogService(this);

            // Create the output pane
            var outputWindow = await GetServiceAsync(typeof(SVsOutputWindow)) as IVsOutputWindow;
            if (outputWindow != null)
            {
                // The pane uses this fixed Guid and the title AI Studio; the two flags make it
                // visible at once and clear it when a solution closes.
                var paneGuid = new Guid("51C4F6E5-7F4A-4BA5-BC6B-E91E2E5F9E62");
                outputWindow.CreatePane(ref paneGuid, "AI Studio", 1, 1);
            }

            // The factory takes the options and log services, so it is built after both and before
            // the commands that receive it.
            _aiServiceFactory = new AIServiceFactory(optionsService, _logService);

            var commandService = await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // Commands are registered only when the menu command service is available; without it
            // the package still loads, with no commands.
            if (commandService != null)
            {
                await ConfigureMenuItemsCommand.InitializeAsync(this);
                _editorContextMenuCommands = new EditorContextMenuCommands(this, commandService, _aiServiceFactory);
                _editorContextMenuCommands.Initialize();

                await ShowAIChatWindowCommand.InitializeAsync(this);
            }
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    /// <summary>
    /// Builds the chat window with a reference to this package; any other tool window type goes to
    /// the base implementation.
    /// </summary>
    protected override Microsoft.VisualStudio.Shell.WindowPane InstantiateToolWindow(Type toolWindowType)
    {
        if (toolWindowType == typeof(AIChatWindow))
        {
            return new AIChatWindow(this);
        }
        return base.InstantiateToolWindow(toolWindowType);
    }

    #endregion
}
