/*
 * Job 1: AiTranslatorProvider, created by its type name as the Language Manager creates it,
 * translating through TranslationService and AILanguageManagerService against a scripted service.
 */
using EPiServer.Labs.LanguageManager.Business.Providers;
using Microsoft.Extensions.DependencyInjection;
using Talrinix.Optimizely.AIAssistant.LanguageManager;
using Xunit;

namespace LanguageManager.Tests;

public class AiTranslationTests
{
    /// <summary>
    /// Each answer is an HTTP status and a JSON body that the scripted service returns to
    /// successive requests in order. The site points the AIAssistant settings at that service, and
    /// the provider is built through the registered IMachineTranslatorManager from its
    /// assembly-qualified name with a null config. Because GetProvider throws when Initialize
    /// returns false, every test here also shows that the provider initializes with a null config.
    /// </summary>
    private static (IMachineTranslatorProvider Provider, ScriptedService Service) Start(params (int, object)[] answers)
    {
        var service = new ScriptedService(answers);
        var site = new Site(new() { ["AIAssistant:ApiUrl"] = service.Url, ["AIAssistant:ApiKey"] = "client-1", ["AIAssistant:AccountName"] = "ann" });
        var provider = site.Services.GetRequiredService<IMachineTranslatorManager>()
            .GetProvider(typeof(AiTranslatorProvider).AssemblyQualifiedName!, null!);
        return (provider, service);
    }

    [Fact]
    public async Task Translation_posts_the_prompt_with_a_bearer_token_and_shows_the_licence_notice()
    {
        var (provider, service) = Start((200, new { Text = "Klar?", OpenResult = true, LicenseHtml = "<b>Trial licence</b>" }));
        using var _ = service;

        var result = await provider.TranslateAsync("Ready? ", "en", "sv");

        // With OpenResult true and plain-text input, the licence HTML loses its tags and goes in
        // front of the translation, joined by " - ": "<b>Trial licence</b>" and "Klar?" give
        // "Trial licence - Klar?".
        Assert.Equal("AI-Assistant", provider.DisplayName);
        Assert.True(result.IsSuccess);
        Assert.Equal("Trial licence - Klar?", result.Text);
        // Exactly one request is sent, and its authorization must be "Bearer" followed by three
        // dot-separated segments, the shape of a JSON Web Token.
        var (path, authorization, body) = Assert.Single(service.Requests);
        Assert.Equal("/api/AiSuggestion", path);
        Assert.Matches(@"^Bearer [\w-]+\.[\w-]+\.[\w-]+$", authorization);
        // The prompt names both languages by their English culture names, then a CRLF blank line,
        // then the input exactly as given, trailing space included.
        Assert.Equal("#Translate from English to Swedish, do not answer, only translate:\r\n\r\nReady? ", body.GetProperty("Text").GetString());
        Assert.Equal("sv", body.GetProperty("Language").GetString());
        Assert.Equal("client-1", body.GetProperty("Clientkey").GetString());
        Assert.Equal("Test site", body.GetProperty("Sites").GetString());
        // The first call of a new provider sends Counter 0.
        Assert.Equal(0, body.GetProperty("Counter").GetInt32());
    }

    [Fact]
    public void Licence_notices_follow_the_input_format_and_the_counter_advances_until_reset()
    {
        var (provider, service) = Start(
            (200, new { Text = "<p>Hej</p>", OpenResult = true, LicenseHtml = "<b>Trial</b>" }),
            (200, new { Text = "Hej", OpenResult = false, LicenseHtml = "<b>No licence</b>", AiStatus = "<i>Unlicensed</i>" }),
            (200, new { Text = "<p>Hej</p>", OpenResult = false, LicenseHtml = "<b>No licence</b>", AiStatus = "Unlicensed" }),
            (200, new { Text = "Hej", Reset = true, LicenseHtml = "<b>No licence</b>" }),
            (200, new { Text = "Hej", OpenResult = false, LicenseHtml = "<b>No licence</b>" }));
        using var _ = service;

        // Answer 1: the input starts with HTML and OpenResult is true, so the notice keeps its
        // tags, goes in a red paragraph and comes ahead of the translated HTML.
        Assert.Equal("<p style=\"color:red\"><b>Trial</b></span><p>Hej</p>", provider.Translate("<p>Hi</p>", "en", "sv").Text);
        // Answer 2: OpenResult is false, so the translation is withheld and the AiStatus is shown
        // with its tags stripped, because the input is plain text.
        Assert.Equal("Unlicensed", provider.Translate("Hi", "en", "sv").Text);
        // Answer 3: OpenResult is false and the input is HTML, so the red paragraph holds the
        // AiStatus and no translation follows.
        Assert.Equal("<p style=\"color:red\">Unlicensed", provider.Translate("<p>Hi</p>", "en", "sv").Text);
        // Answer 4 carries Reset, so the translation comes back bare.
        Assert.Equal("Hej", provider.Translate("Hi", "en", "sv").Text);
        // Answer 5: OpenResult is false and there is no AiStatus, so the licence HTML stripped of
        // its tags stands in for the translation.
        Assert.Equal("No licence", provider.Translate("Hi", "en", "sv").Text);
        // The counter rises by one on each call (0 to 3), and the request after the answer
        // carrying Reset goes back to 0.
        Assert.Equal(new[] { 0, 1, 2, 3, 0 }, service.Requests.Select(request => request.Body.GetProperty("Counter").GetInt32()));
    }

    [Fact]
    public async Task A_failed_call_or_an_unknown_language_gives_an_unsuccessful_result_with_the_input()
    {
        // Only one answer is scripted, for the failed call. The test does not check whether the
        // unknown-language call sends a request.
        var (provider, service) = Start((500, new { AiStatus = "Quota exceeded" }));
        using var _ = service;

        var failed = await provider.TranslateAsync("Hello", "en", "sv");
        // A target that is not a culture name fails before any translated text, with the
        // "Translation error: " prefix.
        var unknown = provider.Translate("Hello", "en", "not a culture!");

        Assert.False(failed.IsSuccess);
        Assert.Contains("Quota exceeded", failed.Text);
        Assert.EndsWith("original message was: Hello", failed.Text);
        Assert.False(unknown.IsSuccess);
        Assert.StartsWith("Translation error: ", unknown.Text);
        Assert.EndsWith("original message was: Hello", unknown.Text);
    }

    [Fact]
    public async Task Blank_input_gives_an_empty_success_without_a_request()
    {
        // No answers are scripted, so any request would find nothing to return. The empty request
        // list proves that blank input never reaches the service.
        var (provider, service) = Start();
        using var _ = service;

        var result = await provider.TranslateAsync("   ", "en", "sv");

        Assert.True(result.IsSuccess);
        Assert.Equal("", result.Text);
        Assert.Empty(service.Requests);
    }
}
