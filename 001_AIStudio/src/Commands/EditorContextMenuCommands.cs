/*
 * Adds Visual Studio editor commands: one per enabled prompt menu item, plus a fixed "Send to Chat
 * Window" command and a fixed "Cancel Generation" command. When a prompt command runs, it takes
 * the selected text. If nothing is selected, it first widens the selection to the code element or
 * line under the caret. That text replaces "{code}" in the item's prompt, and the result goes to
 * the chat tool window or to the AI service, whose reply EditorService writes out either streamed
 * or all at once. The cancel command is visible only while a generation runs, and the prompt
 * commands are disabled while it is visible. Initialize must be called after construction to
 * create the first prompt commands, and MenuItemsChanged rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;
using Microsoft.VisualStudio.Threading;
using AIStudio.Services.AI.Core;
using AIStudio.Models.AI;
using AIStudio.Options.Core;
using EnvDTE80;
using AIStudio.Services.Core;
using AIStudio.ToolWindows;
using EnvDTE;
using System.Diagnostics.CodeAnalysis;

namespace AIStudio.Commands
{
    internal sealed class EditorContextMenuCommands
    {
        private readonly AsyncPackage _package;
        private readonly OleMenuCommandService _commandService;
        /// <summary>
        /// Replaced on every MenuItemsChanged; ExecuteAsync reads SharedConfig from whichever
        /// instance is current when a generation starts.
        /// </summary>
        private PromptOptions _promptOptions;
        private readonly AIServiceFactory _aiServiceFactory;
        /// <summary>
        /// Stays null until the first editor-output generation, hence the null-conditional in the
        /// cancel handler; each generation disposes the previous source and creates its own.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private OleMenuCommand _cancelCommand;
        private OleMenuCommand _sendToChatCommand;
        /// <summary>
        /// Replaced by a new EditorService on each editor-output generation.
        /// </summary>
        private EditorService _editorService;
        /// <summary>
        /// Holds only the dynamic prompt commands, so a rebuild removes them while the cancel and
        /// send commands stay registered.
        /// </summary>
        private readonly List<MenuCommand> _menuCommands = new List<MenuCommand>();

        public EditorContextMenuCommands(AsyncPackage package, OleMenuCommandService commandService, AIServiceFactory aiServiceFactory)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _package = package;
            _commandService = commandService;
            _aiServiceFactory = aiServiceFactory;
            _menuCommands = new List<MenuCommand>();
            // GetPromptOptions asserts the UI thread, which is one reason the constructor must run
            // there.
            _promptOptions = GetPromptOptions();

            // MenuItemsManager is a static event source, so the rebuild is driven from outside
            // this instance.
            MenuItemsManager.MenuItemsChanged += MenuItemsManager_MenuItemsChanged;
            
            // Both fixed commands are added once here and are not in _menuCommands, so they
            // survive rebuilds.
            InitializeCancelCommand();
            InitializeSendToChatCommand();
        }

        private void InitializeCancelCommand()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            var cancelCommandId = new CommandID(PackageGuids.guidAIStudioPackageCmdSet, PackageIds.CancelGenerationCommandId);
            _cancelCommand = new OleMenuCommand((s, e) =>
            {
                // Cancels whichever generation is current; with no generation started yet, the
                // field is null and this does nothing.
                _cancellationTokenSource?.Cancel();
            }, cancelCommandId);
            
            _cancelCommand.Text = "Cancel Generation";
            // Starts hidden and disabled; ExecuteAsync shows it for the span of a generation and
            // its finally block hides it again.
            _cancelCommand.Enabled = false;
            _cancelCommand.Visible = false;
            
            _commandService.AddCommand(_cancelCommand);
        }

        [SuppressMessage("Microsoft.VisualStudio.Threading.Analyzers", "VSTHRD102:Avoid problematic synchronous waits", Justification = "Event handler")]
        private void InitializeSendToChatCommand()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            var sendToChatCommandId = new CommandID(PackageGuids.guidAIStudioPackageCmdSet, PackageIds.SendToChatCommandId);
            _sendToChatCommand = new OleMenuCommand((s, e) =>
            {
                // The click handler returns at once; the work runs as a fire-and-forget joinable
                // task, and errors go to the message box rather than the caller.
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    try
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        
                        var dte = await _package.GetServiceAsync(typeof(DTE)) as DTE2;
                        // Selection is null when no document is active, in which case an empty
                        // string is appended to the chat input.
                        var selection = dte?.ActiveDocument?.Selection as TextSelection;
                        var selectedText = "";
                        
                        if (selection != null)
                        {
                            // GetSmartSelectedCode may change the visible editor selection as a
                            // side effect when nothing was selected.
                            selectedText = GetSmartSelectedCode(selection);
                        }
                        
                        // Passing true makes FindToolWindow create the chat window if it does not
                        // exist yet; if its content is not an AIChatWindowControl, nothing is
                        // appended.
                        if (_package.FindToolWindow(typeof(AIChatWindow), 0, true)?.Content is AIChatWindowControl control)
                        {
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                            control.AppendToInput(selectedText);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error display is started without being awaited, so this catch block
                        // completes immediately.
                        _ = ShowErrorMessageAsync(ex);
                    }
                }).Task.FireAndForget();
            }, sendToChatCommandId);
            
            _sendToChatCommand.Text = "Send to Chat Window";
            _commandService.AddCommand(_sendToChatCommand);
        }

        private void MenuItemsManager_MenuItemsChanged(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            // Remove all existing menu commands
            foreach (var command in _menuCommands)
            {
                // Command IDs are reassigned from DynamicCommandIdStart on every rebuild, so the
                // old commands must be removed first, or the same CommandIDs would be added twice.
                _commandService.RemoveCommand(command);
            }
            _menuCommands.Clear();

            // Reload prompt options and reinitialize menu items
            _promptOptions = GetPromptOptions();
            // Rebuilds from the reloaded options, numbering IDs from zero again.
            Initialize();
        }

        private PromptOptions GetPromptOptions()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            return (PromptOptions)_package.GetDialogPage(typeof(PromptOptions));
        }

        public void Initialize()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            var commandIndex = 0;
            // Only enabled items get a command, and IDs are contiguous over them: with items A
            // enabled, B disabled and C enabled, A gets DynamicCommandIdStart+0 and C gets +1.
            foreach (var menuItem in _promptOptions.MenuItems.Where(x => x.IsEnabled))
            {
                var commandId = new CommandID(PackageGuids.guidAIStudioPackageCmdSet, PackageIds.DynamicCommandIdStart + commandIndex);
                // Each foreach iteration has its own menuItem variable, so every command's lambdas
                // capture their own item.
                var command = new OleMenuCommand((s, e) =>
                {
                    ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        try
                        {
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                            
                            var dte = await _package.GetServiceAsync(typeof(DTE)) as DTE2;
                            var selection = dte?.ActiveDocument?.Selection as TextSelection;
                            var selectedText = "";
                            
                            if (selection != null)
                            {
                                selectedText = GetSmartSelectedCode(selection);
                            }
                            
                            // Leaves the UI thread after reading the selection; ExecuteAsync
                            // switches back wherever it touches UI state.
                            await TaskScheduler.Default;
                            await ExecuteAsync(menuItem, selectedText);
                        }
                        catch (Exception ex)
                        {
                            // Message boxes and the log call need the main thread, so the catch
                            // block switches before reporting.
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                            await ShowErrorMessageAsync(ex);
                        }
                    }).Task.FireAndForget();
                }, commandId);

                // Runs each time the menu is shown, refreshing the label from the item and
                // disabling the command while the cancel command is visible, so only one
                // generation can be started from the menu at a time.
                command.BeforeQueryStatus += (s, e) =>
                {
                    ThreadHelper.ThrowIfNotOnUIThread();
                    
                    if (s is OleMenuCommand cmd)
                    {
                        cmd.Text = menuItem.Name;
                        cmd.Enabled = !(_cancelCommand?.Visible ?? false);
                    }
                };

                _commandService.AddCommand(command);
                _menuCommands.Add(command);
                commandIndex++;
            }
        }

        /// <summary>
        /// Returns a non-empty selection unchanged. Otherwise it looks for the innermost code
        /// element under the caret and selects from its start to the end of its last line; failing
        /// that, or on any exception, it selects the caret's line. In every case the returned text
        /// is the editor's new selection.
        /// </summary>
        private string GetSmartSelectedCode(TextSelection selection)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            
            if (!string.IsNullOrEmpty(selection.Text))
            {
                return selection.Text;
            }

            try
            {
                // An EditPoint at the caret supplies both the absolute offset used by the
                // recursive search and the get_CodeElement lookup.
                var currentPoint = selection.ActivePoint.CreateEditPoint();

                // 添加递归辅助函数来查找包含当前光标位置的最内层代码元素
                CodeElement FindContainingElement(CodeElements elements)
                {
                    foreach (CodeElement element in elements)
                    {
                        EditPoint startPoint = element.StartPoint.CreateEditPoint();
                        EditPoint endPoint = element.EndPoint.CreateEditPoint();

                        // Both bounds are inclusive, so a caret exactly at an element's end offset
                        // still counts as inside it.
                        if (currentPoint.AbsoluteCharOffset >= startPoint.AbsoluteCharOffset &&
                            currentPoint.AbsoluteCharOffset <= endPoint.AbsoluteCharOffset)
                        {
                            if (element.Children != null && element.Children.Count > 0)
                            {
                                CodeElement innerElement = FindContainingElement(element.Children);
                                if (innerElement != null)
                                    return innerElement;
                            }
                            return element;
                        }
                    }
                    return null;
                }

                // 尝试通过DTE API获取当前光标所在的代码元素，优先获取方法
                CodeElement targetElement = null;
                // Order is priority: the first kind for which get_CodeElement returns an element
                // is used, so a caret in a method inside a class yields the method, not the class
                // or namespace.
                vsCMElement[] elementTypes =
                {
                    vsCMElement.vsCMElementFunction,
                    vsCMElement.vsCMElementProperty,
                    vsCMElement.vsCMElementVariable,
                    vsCMElement.vsCMElementEvent,
                    vsCMElement.vsCMElementParameter,
                    vsCMElement.vsCMElementAttribute,
                    vsCMElement.vsCMElementClass,
                    vsCMElement.vsCMElementInterface,
                    vsCMElement.vsCMElementStruct,
                    vsCMElement.vsCMElementEnum,
                    vsCMElement.vsCMElementDelegate,
                    vsCMElement.vsCMElementModule,
                    vsCMElement.vsCMElementUnion,
                    vsCMElement.vsCMElementTypeDef,
                    vsCMElement.vsCMElementNamespace,
                    vsCMElement.vsCMElementUsingStmt,
                    vsCMElement.vsCMElementImportStmt,
                    vsCMElement.vsCMElementIncludeStmt,
                    vsCMElement.vsCMElementLocalDeclStmt,
                    vsCMElement.vsCMElementFunctionInvokeStmt,
                    vsCMElement.vsCMElementPropertySetStmt,
                    vsCMElement.vsCMElementAssignmentStmt,
                    vsCMElement.vsCMElementInheritsStmt,
                    vsCMElement.vsCMElementImplementsStmt,
                    vsCMElement.vsCMElementMacro,
                    vsCMElement.vsCMElementMap,
                    vsCMElement.vsCMElementMapEntry,
                    vsCMElement.vsCMElementDefineStmt
                };

                try
                {
                    foreach (var type in elementTypes)
                    {
                        try
                        {
                            // Kinds that a language's code model does not support throw
                            // COMException, which is caught per kind so the remaining kinds are
                            // still tried.
                            var element = currentPoint.get_CodeElement(type);
                            if (element != null)
                            {
                                targetElement = element;
                                break;
                            }
                        }
                        catch (COMException)
                        {
                            // 忽略单个类型的错误，继续尝试其他类型
                        }
                    }
                }
                catch (COMException)
                {
                    // 忽略整体错误，继续后续处理
                }

                // 如果DTE API方式失败，则尝试通过FileCodeModel递归查找
                if (targetElement == null)
                {
                    try
                    {
                        // Documents without a project item or code model give null here, leaving
                        // targetElement null and falling through to the line selection.
                        var fileCodeModel = (selection.Parent as Document)?.ProjectItem?.FileCodeModel;
                        if (fileCodeModel != null)
                        {
                            targetElement = FindContainingElement(fileCodeModel.CodeElements);
                        }
                    }
                    catch (COMException)
                    {
                        // 忽略获取代码模型时的错误
                    }
                }

                // 如果获取到了目标代码元素，则选择整个代码元素文本范围
                if (targetElement != null)
                {
                    var methodStart = targetElement.StartPoint.CreateEditPoint();
                    var methodEnd = targetElement.EndPoint.CreateEditPoint();

                    // The selection is moved to the element's start first so the anchor lies there
                    // and later moves are relative to it.
                    selection.MoveToPoint(methodStart);
                    var startActivePoint = selection.ActivePoint.CreateEditPoint();
                    selection.MoveToPoint(methodEnd);
                    // 选择到行尾以确保包含结束大括号和注释
                    selection.EndOfLine();
                    var endActivePoint = selection.ActivePoint.CreateEditPoint();
                    // 重置选区起点，选择整个代码元素（包含{ ... }结构及前后注释）
                    selection.MoveToPoint(startActivePoint);
                    // The second argument extends the selection from the anchor set on the
                    // previous line instead of collapsing it.
                    selection.MoveToPoint(endActivePoint, true);

                    return selection.Text;
                }

                // 否则，降级为选择光标所在整行
                selection.StartOfLine();
                var lineStart = selection.ActivePoint.CreateEditPoint();
                selection.EndOfLine();
                var lineEnd = selection.ActivePoint.CreateEditPoint();
                selection.MoveToPoint(lineStart);
                selection.MoveToPoint(lineEnd, true);
            }
            catch (Exception)
            {
                // 发生异常时退回到整行选择
                selection.StartOfLine();
                var lineStart = selection.ActivePoint.CreateEditPoint();
                selection.EndOfLine();
                var lineEnd = selection.ActivePoint.CreateEditPoint();
                selection.MoveToPoint(lineStart);
                selection.MoveToPoint(lineEnd, true);
            }

            return selection.Text;
        }

        private async Task ExecuteAsync(MenuItem menuItem, string selectedText)
        {
            StatusBarService statusBarService = null;
            try
            {
                // The chat-window path uses no cancellation source, status bar or EditorService;
                // the prompt is handed to the chat control as is.
                if (menuItem.OutputMode == OutputMode.ChatWindow)
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (_package.FindToolWindow(typeof(AIChatWindow), 0, true)?.Content is AIChatWindowControl chatControl)
                    {
                        // Replace substitutes every "{code}" occurrence; a prompt without the
                        // placeholder is sent without the selected code.
                        await chatControl.SendAIPromptAsync(menuItem.Prompt.Replace("{code}", selectedText));
                    }
                    return;
                }

                // Service lookups and request building run off the UI thread.
                await TaskScheduler.Default;

                // Disposing the previous source here is safe to repeat because ExecuteAsync
                // creates a new one right after.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();

                var statusBar = await _package.GetServiceAsync(typeof(SVsStatusbar)) as IVsStatusbar;
                DTE2 dte = await _package.GetServiceAsync(typeof(DTE)) as DTE2;
                
                statusBarService = new StatusBarService(statusBar);
                _editorService = new EditorService(dte);

                var config = _promptOptions.SharedConfig;
                var aiService = _aiServiceFactory.CreateService(config.Provider);
                
                var prompt = menuItem.Prompt.Replace("{code}", selectedText);
                
                // The request carries a single user message and no earlier conversation, with
                // model, token limit and temperature taken from the shared config.
                var request = new ChatRequest
                {
                    Model = config.Model,
                    Messages = new List<ChatMessage>
                    {
                        new ChatMessage
                        {
                            Role = "user",
                            Content = prompt
                        }
                    },
                    GenerationConfig = new ChatGenerationConfig
                    {
                        MaxTokens = config.MaxTokens,
                        Temperature = config.Temperature
                    }
                };

                // Command state and the status bar are changed on the main thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                _cancelCommand.Enabled = true;
                _cancelCommand.Visible = true;

                statusBarService.ShowProgress($"正在生成AI响应 ({config.Provider})...", 0, 100);

                // Runs before any output is written, with the same menu item whose settings drive
                // this generation.
                await _editorService.PrepareForOutputAsync(menuItem);
                
                await TaskScheduler.Default;

                if (menuItem.EnableStreaming)
                {
                    int streamProgress = 0;
                    var lastUpdateTime = DateTime.Now;
                    var pendingText = new StringBuilder();
                    // The callback may be invoked many times; pendingText and lastUpdateTime are
                    // shared between calls and with the flush after the stream ends.
                    await aiService.StreamChatAsync(request,
                        async chunk =>
                        {
                            pendingText.Append(chunk);
                            var now = DateTime.Now;
                            // Chunks that arrive less than 16 ms after the last write are held
                            // back and written with the next one, so no text is lost.
                            // lastUpdateTime only moves when text is written, which caps the rate
                            // at about 60 writes per second.
                            if ((now - lastUpdateTime).TotalMilliseconds >= 16) // 约60FPS的更新频率
                            {
                                var text = pendingText.ToString();
                                pendingText.Clear();
                                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                                await _editorService.AppendToStreamingOutputAsync(text);
                                // The bar has no real total, so progress cycles 5, 10, … 95, 0 and
                                // repeats every 20 writes.
                                streamProgress = (streamProgress + 5) % 100;
                                statusBarService.ShowProgress($"正在生成AI响应 ({config.Provider})...", streamProgress, 100);
                                lastUpdateTime = now;
                                // Yields after each write so other queued work on the current
                                // context can run between chunks.
                                await Task.Yield();
                            }
                        },
                        _cancellationTokenSource.Token);

                    // Writes what the last held-back chunks left.
                    if (pendingText.Length > 0)
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        await _editorService.AppendToStreamingOutputAsync(pendingText.ToString());
                    }
                }
                else
                {
                    // Non-streaming: the whole reply arrives at once and is inserted in one call.
                    var response = await aiService.ChatAsync(request, _cancellationTokenSource.Token);
                    
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    await _editorService.InsertTextAsync(response);
                }

                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // The completion text stays for one second before being cleared; the awaited delay
                // does not block the UI thread.
                statusBarService.ShowProgress("AI响应生成完成", 100, 100);
                await Task.Delay(1000);
                statusBarService.Clear();
            }
            catch (Exception ex)
            {
                // Any exception from setup, the AI call or output lands here, including whatever
                // the service throws when the token is cancelled.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                await ShowErrorMessageAsync(ex);
                // statusBarService is still null if the failure came before it was created.
                statusBarService?.Clear();
            }
            finally
            {
                // The finally block runs on every path, including the chat-window early return,
                // and always leaves the cancel command hidden so the prompt commands become
                // enabled again.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                _cancelCommand.Enabled = false;
                _cancelCommand.Visible = false;
            }
        }

        private async Task ShowErrorMessageAsync(Exception ex)
        {
            // The cast throws if the package is not an AIStudioPackage; the error is logged before
            // the message box is shown.
            var logService = new LogService((AIStudioPackage)_package);
            await logService.LogErrorAsync($"执行AI命令时出错: {ex.Message}");
            
            // 同时保留消息框提示
            var uiShell = await _package.GetServiceAsync(typeof(SVsUIShell)) as IVsUIShell;
            // ShowMessageBox takes the class id by reference, so a local empty Guid is passed.
            var clsid = Guid.Empty;
            uiShell?.ShowMessageBox(
                0,
                ref clsid,
                "AI Studio",
                $"执行AI命令时出错: {ex.Message}",
                string.Empty,
                0,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                OLEMSGICON.OLEMSGICON_CRITICAL,
                0,
                out _);
        }
    }
}
