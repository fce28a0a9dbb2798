/*
 * Holds the model, provider, token limit and temperature, defaulting to AIProviderConfig's
 * defaults, 4096 tokens and 0.3.
 */
using AIStudio.Models;

public class MenuItemsSharedConfig
{
    public string Model { get; set; }

    public string Provider { get; set; } = AIProviderConfig.DefaultProvider;

    public int MaxTokens { get; set; } = 4096;

    public double Temperature { get; set; } = 0.3;

    public MenuItemsSharedConfig()
    {
        Model = AIProviderConfig.DefaultModel;
    }
}
