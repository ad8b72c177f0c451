/*
 * Translates a piece of page text by building a translation prompt, posting it as JSON with a
 * bearer token to the configured suggestion endpoint, and shaping the reply. The language codes
 * become cultures: their display names go into the prompt, and they pick the model and
 * instructions from the optional resolvers. A per-instance counter goes out with each request and
 * is advanced or reset by successful replies. Licensing notices either replace or precede the
 * translation, formatted as HTML or plain text to match the input.
 */
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Services;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager;

public class AILanguageManagerService
{
    private readonly IOptions<AIAssistantOptions> _options;
    private Injected<TokenService> tokenService;
    private Injected<IAssistantInstructionsResolver> instructions;
    private Injected<IAssistantModelsResolver> models;
    public AILanguageManagerService(IOptions<AIAssistantOptions> options)
    {
        _options = options;
    }
    /// <summary>
    /// Kept for this instance's lifetime: it is sent as-is, incremented after each successful
    /// reply, and set back to zero when the reply asks for a reset.
    /// </summary>
    private int Counter;

    public async Task<string?> TranslateText(string input, string fromLanguageShort, string toLanguageShort)
    {
        // Decides both the request's IsHtml flag and whether licence notices come back as markup
        // or stripped text.
        var containsHtml = HelperService.ContainsHtml(input);
        var fromLanguage = new CultureInfo(fromLanguageShort);
        var toLanguage = new CultureInfo(toLanguageShort);
        var autoInput = "";
        // Trailing whitespace is ignored, so "Ready? " still gets the extra instruction.
        if (input.TrimEnd().EndsWith("?"))
        {
            autoInput = ", do not answer, only translate";
        }
        var inputPrompt = $"#Translate from {fromLanguage.DisplayName} to {toLanguage.DisplayName}{autoInput}:\r\n\r\n{input}";
        var request = new HttpRequestMessage(HttpMethod.Post, _options.Value.ApiUrl + "/api/AiSuggestion");

        // Four-part version of the assembly holding ApiController, or null when it has none.
        var pluginVersion = typeof(ApiController).Assembly.GetName().Version?.ToString(4);

        var requestModel = new AiSuggestionRequest()
        {
            CorrelationId = Guid.NewGuid().ToString(),
            Language = toLanguageShort,
            Text = inputPrompt,
            Clientkey = _options.Value.ApiKey ?? "",
            Model = models.Service?.GetModelForTranslations(toLanguage, fromLanguage, _options.Value.AIModel),
            ReferringUrl = SiteDefinition.Current.SiteUrl.ToString(),
            Sites = HelperService.GetSites(fromLanguage),
            UserName = _options.Value.AccountName,
            PluginVersion = pluginVersion,
            AssistantInstructions = instructions.Service?.GetInstructionsForTranslations(toLanguage, fromLanguage),
            MaxTokens = 0,
            IsHtml = containsHtml,
            Counter = Counter,
            IsAuto = true,
            ProviderName = _options.Value.ProviderName,
            ServiceUrl = _options.Value.ServiceUrl
        };
        

        var jsonString = JsonSerializer.Serialize(requestModel);
        var data = new StringContent(jsonString, Encoding.UTF8, "application/json");
        request.Content = data;
        // The token is tied to this request's correlation id, site URL and user name, with
        // "demouser" used when no account name is configured.
        var token = tokenService.Service!.GenerateToken(requestModel.CorrelationId, requestModel.ReferringUrl, requestModel.UserName ?? "demouser");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpClient httpClient = new HttpClient();
        var response = await httpClient.SendAsync(request);

        // The body is parsed before the status check so that failed calls can still surface
        // AiStatus.
        var result = JsonSerializer.Deserialize<AiSuggestionResponse>(await response.Content.ReadAsStringAsync());

        if (response.IsSuccessStatusCode)
        {
            // The increment comes first, so a Reset reply always leaves the counter at zero.
            Counter++;
            if (result!.Reset)
            {
                Counter = 0;
            }
            else
            {
                // A licence notice with OpenResult false returns only the status, with no
                // translation.
                if (!string.IsNullOrEmpty(result.LicenseHtml) && !result.OpenResult)
                {
                    if (requestModel.IsHtml)
                    {
                        return "<p style=\"color:red\">" + result.AiStatus;
                    }

                    return HelperService.RemoveHtmlTags(result.AiStatus ?? result.LicenseHtml);
                }

                // With OpenResult true, the notice is put before the translated text.
                if (!string.IsNullOrEmpty(result.LicenseHtml))
                {
                    if (requestModel.IsHtml)
                    {
                        return "<p style=\"color:red\">" + result.LicenseHtml + "</span>" + result.Text;
                    }

                    return HelperService.RemoveHtmlTags(result.LicenseHtml) + " - " + result.Text;
                }
            }

            return result.Text;
        }

        // A failed call with a status message throws it; otherwise Text is returned, which may be
        // null.
        if (!string.IsNullOrEmpty(result.AiStatus))
        {
            throw new Exception(result.AiStatus);
        }

        return result.Text;
    }

}
