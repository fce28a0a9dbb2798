namespace AIStudio.Models
{
    /// <summary>
    /// Configuration settings for chat AI interactions
    /// </summary>
    public class ChatConfig
    {
        /// <summary>
        /// Selected AI provider (e.g., OpenAI, Anthropic, Google)
        /// </summary>
        public string Provider { get; set; } = AIProviderConfig.DefaultProvider;

        /// <summary>
        /// Selected AI model for generating responses
        /// </summary>
        public string Model { get; set; } = AIProviderConfig.DefaultModel;

        /// <summary>
        /// Maximum context length in tokens
        /// </summary>
        public int MaxContextLength { get; set; } = 4096;

        /// <summary>
        /// Temperature parameter for response generation (0.0 to 1.0)
        /// Lower values more focused and deterministic, higher values more creative
        /// </summary>
        public double Temperature { get; set; } = 0.3;

        /// <summary>
        /// Top-P sampling parameter (0.0 to 1.0)
        /// Controls diversity by limiting cumulative probability
        /// </summary>
        public double TopP { get; set; } = 1.0;

        /// <summary>
        /// Frequency penalty (-2.0 to 2.0)
        /// Reduces repetition based on existing text frequency
        /// </summary>
        public double FrequencyPenalty { get; set; }

        /// <summary>
        /// Presence penalty (-2.0 to 2.0)
        /// Encourages discussing new topics based on text presence
        /// </summary>
        public double PresencePenalty { get; set; }

        /// <summary>
        /// System message/instructions for the AI
        /// </summary>
        public string SystemPrompt { get; set; } = "";

        /// <summary>
        /// Whether to use streaming response
        /// True: Get response in real-time as it's generated
        /// False: Wait for complete response
        /// </summary>
        public bool EnableStreaming { get; set; } = true;

        /// <summary>
        /// Number of previous messages to include for context
        /// </summary>
        public int ContextMessageCount { get; set; } = 10;
    }
}
