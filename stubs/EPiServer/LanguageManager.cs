/*
 * Stand-in for the CMS's Language Manager add-on: the branch manager and translator provider
 * contracts, its configuration, and the manager that creates the active translator provider from
 * its type name.
 */
using EPiServer.Core;
using EPiServer.Labs.LanguageManager.Business.Providers;
using EPiServer.Labs.LanguageManager.Models;
using EPiServer.Labs.LanguageManager.ViewModels;

namespace EPiServer.Labs.LanguageManager.Business
{
    public interface ILanguageBranchManager
    {
        bool CreateLanguageBranch(ContentReference contentReference, string languageID, out ContentReference createdContentLink);

        bool DeleteLanguageBranch(ContentReference contentLink, string languageID);

        bool ToggleLanguageBranchActivation(ContentReference contentLink, string languageID);

        IEnumerable<LanguageInfo> GetSystemEnabledLanguages(ContentReference contentReference);

        Task<TranslationAsyncResult> CopyDataFromMasterBranch(ContentReference contentReference, string fromLanguageID, string toLanguageID, Func<object, Task<object>> transformOnCopyingValue, bool autoPublish = false);

        Task<TranslationAsyncResult> TranslateAndCopyDataFromMasterBranch(ContentReference contentReference, string fromLanguageID, string fromTwoLetterLanguageName, string toLanguageID, string toTwoLetterLanguageName, bool autoPublish = false);

        Task<object> TranslateStringList(object inputStringList, IMachineTranslatorProvider translator, string fromLanguageID, string toLanguageID);

        IContent GetPublishedOrCommonDraftVersion(ContentReference contentReference, string languageID);

        bool GetMasterLanguageName(ContentReference contentReference, out string languageID, out string twoLetterLanguageName);
    }
}

namespace EPiServer.Labs.LanguageManager.Business.Providers
{
    public interface ITranslatorProviderConfig
    {
    }

    public interface IMachineTranslatorProvider
    {
        string DisplayName { get; }

        bool Initialize(ITranslatorProviderConfig config);

        TranslateTextResult Translate(string inputText, string fromLang, string toLang);

        Task<TranslateTextResult> TranslateAsync(string inputText, string fromLang, string toLang);
    }

    public interface IMachineTranslatorManager
    {
        IMachineTranslatorProvider GetProvider(string providerTypeName, ITranslatorProviderConfig config);
    }

    /// <summary>Creates the provider from its assembly-qualified type name and initializes it.</summary>
    public class MachineTranslatorManager : IMachineTranslatorManager
    {
        public IMachineTranslatorProvider GetProvider(string providerTypeName, ITranslatorProviderConfig config)
        {
            var provider = (IMachineTranslatorProvider)Activator.CreateInstance(Type.GetType(providerTypeName, throwOnError: true));
            return provider.Initialize(config) ? provider : throw new InvalidOperationException($"Translator provider {providerTypeName} failed to initialize.");
        }
    }
}

namespace EPiServer.Labs.LanguageManager.Configuration
{
    public interface ILanguageManagerConfig
    {
        TranslatorProviderSettings ActiveTranslatorProvider { get; }

        ITranslatorProviderConfig TranslatorProviderConfig { get; }
    }

    public class TranslatorProviderSettings
    {
        public string ProviderTypeName { get; set; }
    }

    public class LanguageManagerConfig : ILanguageManagerConfig
    {
        public TranslatorProviderSettings ActiveTranslatorProvider { get; set; } = new();

        public ITranslatorProviderConfig TranslatorProviderConfig { get; set; }
    }
}

namespace EPiServer.Labs.LanguageManager.Models
{
    public class TranslateTextResult
    {
        public bool IsSuccess { get; set; }

        public string Text { get; set; }
    }

    public class TranslationAsyncResult
    {
        public bool Result { get; set; }

        public ContentReference ContentLink { get; set; }
    }
}

namespace EPiServer.Labs.LanguageManager.ViewModels
{
    public class LanguageInfo
    {
        public string Name { get; set; }

        public string SystemIconPath { get; set; }

        public string LanguageID { get; set; }

        public string TwoLetterISOLanguageName { get; set; }

        public bool IsMaster { get; set; }

        public bool IsCreated { get; set; }

        public bool IsActive { get; set; }

        public bool IsCurrent { get; set; }

        public bool IsPublished { get; set; }

        public string LinkFragment { get; set; }

        public DateTime? PublishedDateTime { get; set; }

        public DateTime? SavedDateTime { get; set; }

        public int VersionStatus { get; set; }

        public bool CanActivate { get; set; }

        public bool CanEdit { get; set; }

        public bool CanCreate { get; set; }

        public bool CanDelete { get; set; }
    }
}
