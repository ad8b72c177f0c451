/*
 * The AI Assistant's translation entry point: hands the text and the cultures' names on to
 * AILanguageManagerService. A missing source culture is passed as the invariant culture's empty
 * name, so the prompt names no particular source language.
 */
using System.Globalization;
using Talrinix.Optimizely.AIAssistant.LanguageManager;

namespace Talrinix.Optimizely.AIAssistant.Services;

public class TranslationService
{
    private readonly AILanguageManagerService _languageManagerService;

    public TranslationService(AILanguageManagerService languageManagerService)
    {
        _languageManagerService = languageManagerService;
    }

    public Task<string?> TranslateText(string text, CultureInfo? from, CultureInfo to, string tag)
    {
        return _languageManagerService.TranslateText(text, from?.Name ?? CultureInfo.InvariantCulture.Name, to.Name);
    }
}
