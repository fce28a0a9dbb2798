// The extension's start on this machine. It does Visual Studio's part through
// stubs/VisualStudioHost, with stubs/AIProviderApis' server as every provider's API, then chats
// through the extension's own classes as the chat window does: each line read from standard input
// is sent and its reply printed; at the end the stored chat is loaded back and printed.
//   dotnet run --project examples/AIStudioHost -- [provider] [model]
using System;
using System.Collections.Generic;
using AIStudio.Models;
using AIStudio.Services.AI.Core;
using AIStudio.Services.Core;
using AIStudio.Stubs;
using AIStudio.ViewModels;

using var api = new ProviderApiServer();
var package = VisualStudioHost.CreatePackage();
var options = package.GeneralOptions;
options.OpenAIApiBaseUrl = options.AnthropicApiBaseUrl = options.GoogleAIApiBaseUrl = api.BaseUrl;
options.OpenAIApiKey = options.AnthropicApiKey = options.GoogleAIApiKey = "example-key";
AIProviderConfig.Initialize(package.GeneralOptions);

// As the chat window's InitializeViewModel creates them.
var logService = new LogService(package);
var optionsService = new OptionsService(package);
var aiServiceFactory = new AIServiceFactory(optionsService, logService);
var viewModel = new AIChatViewModel(aiServiceFactory);
if (args.Length > 0) viewModel.SelectedProvider = args[0];
if (args.Length > 1) viewModel.SelectedModel = args[1];

string line;
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line)) continue;

    // As SendButton_Click sends: a new chat, titled by its first message, is saved first, and a
    // failed send is shown as a reply.
    viewModel.InputText = line;
    try
    {
        if (viewModel.CurrentChatId == null)
        {
            var config = new ChatConfig { Provider = viewModel.SelectedProvider, Model = viewModel.SelectedModel };
            viewModel.CurrentChatId = await viewModel.DatabaseService.SaveNewChat(line, config, new List<ChatMessageViewModel>());
        }
        await ((RelayCommand)viewModel.SendMessageCommand).ExecuteAsync();
    }
    catch (Exception ex)
    {
        viewModel.Messages.Add(new ChatMessageViewModel { Message = $"Error: {ex.Message}", IsUser = false });
    }
    Console.WriteLine(viewModel.Messages[viewModel.Messages.Count - 1].Message);
}

if (viewModel.CurrentChatId != null)
{
    var (chat, messages) = await viewModel.DatabaseService.LoadChat(viewModel.CurrentChatId.Value);
    Console.WriteLine($"Stored chat {chat.Id}: {chat.Title}");
    foreach (var message in messages ?? new List<ChatMessageViewModel>())
    {
        Console.WriteLine($"{(message.IsUser ? "user" : "assistant")}: {message.Message}");
    }
}
