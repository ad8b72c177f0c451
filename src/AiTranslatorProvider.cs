/*
 * Plugs an AI service into the Language Manager's machine translation. Both entry points turn the
 * language codes into cultures, pass the text with the tag "LanguageManager" to the injected
 * TranslationService, and wait for its result. Failures never escape: they are logged and returned
 * as an unsuccessful result whose text carries the error and the input.
 */
using EPiServer.Labs.LanguageManager.Business.Providers;
using EPiServer.Labs.LanguageManager.Models;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager
{
    public class AiTranslatorProvider : IMachineTranslatorProvider
    {
        /// <summary>
        /// Resolved from the service locator when Service is read, so the class needs no
        /// constructor dependency.
        /// </summary>
        private readonly Injected<Services.TranslationService> _aiService;
        private static readonly ILogger _logger = LogManager.GetLogger();

        public string DisplayName => "AI-Assistant";

        public bool Initialize(ITranslatorProviderConfig config)
        {
            return true;
        }

        public TranslateTextResult Translate(string inputText, string fromLang, string toLang)
        {
            // Starts as a success with empty text, so blank input such as "   " yields "" rather
            // than the input.
            var result = new TranslateTextResult() { IsSuccess = true, Text = "" };

            if (string.IsNullOrWhiteSpace(inputText))
            {
               return result;
            }

            try
            {

                // A null source code passes a null culture on instead of throwing, while an
                // unknown code throws CultureNotFoundException, which is caught below.
                CultureInfo? fromCultureInfo = fromLang == null ? null : new CultureInfo(fromLang);
                var toCultureInfo = new CultureInfo(toLang);

               
                // Reading Result wraps service failures in AggregateException, so the logged
                // message is that wrapper's.
                result.Text = _aiService.Service.TranslateText(inputText, fromCultureInfo, toCultureInfo, "LanguageManager").Result;
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                _logger.Error("Translations error: " + ex.Message);
                result.IsSuccess = false;
                result.Text = "Translation error: " + ex.Message + ", original message was: " + inputText;
            }
            return result;
        }

        public async Task<TranslateTextResult> TranslateAsync(string inputText, string fromLang, string toLang)
        {
            var result = new TranslateTextResult() { IsSuccess = true, Text = "" };

            if (string.IsNullOrWhiteSpace(inputText))
            {
                return result;
            }

            try
            {
                CultureInfo? fromLanguage = fromLang == null ? null : new CultureInfo(fromLang);
                var toLanguage = new CultureInfo(toLang);
                result.Text = await _aiService.Service.TranslateText(inputText, fromLanguage, toLanguage, "LanguageManager");
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                _logger.Error("Translations error: " + ex.Message);
                result.IsSuccess = false;
                result.Text = "Translation error: " + ex.Message + ", original message was: " + inputText;
            }
            return result;
        }
    }
}
