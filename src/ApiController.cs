/*
 * Marks the AI Assistant's assembly: AILanguageManagerService sends this assembly's version with
 * each request as the plug-in version.
 */
namespace Talrinix.Optimizely.AIAssistant;

public class ApiController
{
}
