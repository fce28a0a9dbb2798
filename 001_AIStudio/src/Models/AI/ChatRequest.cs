using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AIStudio.Models.AI
{
    /// <summary>
    /// Represents a message in the chat conversation
    /// </summary>
    public class ChatMessage
    {
        /// <summary>
        /// The role of the message sender
        /// </summary>
        public string Role { get; set; }

        /// <summary>
        /// The content of the message
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Timestamp of when the message was created
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Parameterless constructor for deserialization; Role and Content stay null until set.
        /// </summary>
        public ChatMessage() { }

        public ChatMessage(string role, string content)
        {
            Role = role;
            Content = content;
        }

        /// <summary>
        /// Creates a user message
        /// </summary>
        public static ChatMessage CreateUserMessage(string content)
        {
            // Role strings are lowercase "user", "assistant" and "system", as the Get* filters
            // below expect.
            return new ChatMessage("user", content);
        }

        /// <summary>
        /// Creates an assistant message
        /// </summary>
        public static ChatMessage CreateAssistantMessage(string content)
        {
            return new ChatMessage("assistant", content);
        }

        /// <summary>
        /// Creates a system message
        /// </summary>
        public static ChatMessage CreateSystemMessage(string content)
        {
            return new ChatMessage("system", content);
        }
    }

    /// <summary>
    /// Represents a request to an AI chat service
    /// </summary>
    public class ChatRequest
    {
        /// <summary>
        /// List of messages in the conversation
        /// </summary>
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

        /// <summary>
        /// The model to use for generating the response
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Configuration for text generation
        /// </summary>
        public ChatGenerationConfig GenerationConfig { get; set; } = new ChatGenerationConfig();

        /// <summary>
        /// Whether to stream the response
        /// </summary>
        public bool Stream { get; set; } = false;

        /// <summary>
        /// Starts with an empty message list and default generation settings.
        /// </summary>
        public ChatRequest() { }

        public ChatRequest(string model, string userMessage)
        {
            Model = model;
            // Adds the user message last, so the request holds exactly one message.
            AddUserMessage(userMessage);
        }

        /// <summary>
        /// Adds a user message to the conversation
        /// </summary>
        public void AddUserMessage(string content)
        {
            Messages.Add(ChatMessage.CreateUserMessage(content));
        }

        /// <summary>
        /// Adds a system message to the conversation
        /// </summary>
        public void AddSystemMessage(string content)
        {
            Messages.Add(ChatMessage.CreateSystemMessage(content));
        }

        /// <summary>
        /// Adds an assistant message to the conversation
        /// </summary>
        public void AddAssistantMessage(string content)
        {
            Messages.Add(ChatMessage.CreateAssistantMessage(content));
        }

        /// <summary>
        /// Gets the last message in the conversation
        /// </summary>
        public ChatMessage GetLastMessage()
        {
            return Messages.LastOrDefault();
        }

        /// <summary>
        /// Gets the system message if any
        /// </summary>
        public ChatMessage GetSystemMessage()
        {
            // A message with a null Role throws here; the match ignores case, and only the first
            // system message is returned.
            return Messages.FirstOrDefault(m => m.Role.ToLower() == "system");
        }

        /// <summary>
        /// Gets all user messages
        /// </summary>
        public IEnumerable<ChatMessage> GetUserMessages()
        {
            // Lazy query: it reads Messages when enumerated, not when called.
            return Messages.Where(m => m.Role.ToLower() == "user");
        }

        /// <summary>
        /// Gets all assistant messages
        /// </summary>
        public IEnumerable<ChatMessage> GetAssistantMessages()
        {
            return Messages.Where(m => m.Role.ToLower() == "assistant");
        }
    }

    /// <summary>
    /// Configuration settings for text generation
    /// </summary>
    public class ChatGenerationConfig
    {
        /// <summary>
        /// Controls randomness in the response (0.0 to 1.0)
        /// Lower values make the output more focused and deterministic
        /// Higher values make the output more creative and varied
        /// </summary>
        public double Temperature { get; set; } = 0.7;

        /// <summary>
        /// Nucleus sampling threshold (0.0 to 1.0)
        /// Controls diversity by limiting cumulative probability
        /// </summary>
        public double TopP { get; set; } = 1.0;

        /// <summary>
        /// Maximum number of tokens to generate
        /// </summary>
        public int? MaxTokens { get; set; }

        /// <summary>
        /// Penalty for token repetition (-2.0 to 2.0)
        /// Reduces repetition based on frequency in the text so far
        /// </summary>
        public double FrequencyPenalty { get; set; } = 0;

        /// <summary>
        /// Penalty for topic repetition (-2.0 to 2.0)
        /// Encourages the model to talk about new topics
        /// </summary>
        public double PresencePenalty { get; set; } = 0;

        /// <summary>
        /// Creates a config for creative content generation
        /// </summary>
        public static ChatGenerationConfig CreateCreative()
        {
            // Each call returns a new instance, so callers may modify the result freely.
            return new ChatGenerationConfig
            {
                Temperature = 0.9,
                TopP = 0.95,
                FrequencyPenalty = 0.1,
                PresencePenalty = 0.1
            };
        }

        /// <summary>
        /// Creates a config for precise, factual responses
        /// </summary>
        public static ChatGenerationConfig CreatePrecise()
        {
            return new ChatGenerationConfig
            {
                Temperature = 0.3,
                TopP = 0.8,
                FrequencyPenalty = 0,
                PresencePenalty = 0
            };
        }

        /// <summary>
        /// Creates a config for balanced responses
        /// </summary>
        public static ChatGenerationConfig CreateBalanced()
        {
            return new ChatGenerationConfig
            {
                Temperature = 0.7,
                TopP = 1.0,
                FrequencyPenalty = 0,
                PresencePenalty = 0
            };
        }
    }
}
