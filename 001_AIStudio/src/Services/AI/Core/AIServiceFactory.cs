/*
 * Maps a provider name to a concrete chat service, giving each one the same options and log
 * service that this factory was built with. The name is checked first, then parsed into the
 * provider enum.
 */
using System;
using AIStudio.Models;
using AIStudio.Services.AI.Providers;
using AIStudio.Services.Core;

namespace AIStudio.Services.AI.Core
{
    public class AIServiceFactory
    {
        private readonly IOptionsService _optionsService;
        private readonly LogService _logService;

        public LogService LogService => _logService;

        public AIServiceFactory(IOptionsService optionsService, LogService logService)
        {
            _optionsService = optionsService;
            _logService = logService;
        }

        /// <summary>
        /// Unknown names throw NotSupportedException before any parsing happens. Each call builds a
        /// new service instance, so nothing is cached between calls.
        /// </summary>
        public IAIService CreateService(string provider)
        {
            if (!AIProviderConfig.IsValidProvider(provider))
            {
                throw new NotSupportedException($"Provider {provider} is not supported");
            }

            // The parse ignores case, so "openai" and "OpenAI" both select the OpenAI service.
            var aiProvider = (AIProvider)Enum.Parse(typeof(AIProvider), provider, true);

            switch (aiProvider)
            {
                case AIProvider.OpenAI:
                    return new OpenAIService(_optionsService, _logService);
                case AIProvider.Anthropic:
                    return new AnthropicService(_optionsService, _logService);
                case AIProvider.Google:
                    return new GoogleAIService(_optionsService, _logService);
                // Any other enum value has no service built here and is rejected with the same
                // exception.
                default:
                    throw new NotSupportedException($"Provider {provider} is not supported");
            }
        }
    }
}
