/*
 * Lists the AI back ends the extension can target.
 */
namespace AIStudio.Models
{
    public enum AIProvider
    {
        OpenAI,
        Anthropic,
        Google
    }
}
