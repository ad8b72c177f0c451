/*
 * Holds the AI Assistant settings, bound from the configuration section named SectionName: where
 * the suggestion service is, the client key and account it is called with, and the model and
 * provider it is asked to use. Nothing has a default.
 */
namespace Talrinix.Optimizely.AIAssistant.Models;

public class AIAssistantOptions
{
    public const string SectionName = "AIAssistant";

    public string? ApiUrl { get; set; }

    public string? ApiKey { get; set; }

    public string? AIModel { get; set; }

    public string? AccountName { get; set; }

    public string? ProviderName { get; set; }

    public string? ServiceUrl { get; set; }
}
