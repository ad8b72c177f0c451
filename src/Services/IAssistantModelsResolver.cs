/*
 * Optional: a site implements it to pick the AI model for a pair of languages instead of the
 * configured default.
 */
using System.Globalization;

namespace Talrinix.Optimizely.AIAssistant.Services;

public interface IAssistantModelsResolver
{
    string? GetModelForTranslations(CultureInfo to, CultureInfo from, string? defaultModel);
}
