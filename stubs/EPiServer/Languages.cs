/*
 * Stand-in for the CMS's language branches and per-content language settings, kept in memory.
 */
using System.Globalization;
using System.Security.Principal;
using EPiServer.Core;
using EPiServer.Security;

namespace EPiServer.DataAbstraction;

public class LanguageBranch
{
    public LanguageBranch(string languageID)
    {
        Culture = CultureInfo.GetCultureInfo(languageID);
        LanguageID = Culture.Name;
        Name = Culture.EnglishName;
    }

    public string LanguageID { get; }

    public CultureInfo Culture { get; }

    public string Name { get; set; }

    public bool Enabled { get; set; } = true;

    public string ResolvedIconPath => $"/flags/{LanguageID}.gif";

    /// <summary>
    /// The principal argument is ignored in this stub, and only the static
    /// PrincipalInfo.DeniedAccess is read. The CMS, by contrast, checks the given principal against
    /// the branch's access rights.
    /// </summary>
    public bool QueryEditAccessRights(IPrincipal principal) => !PrincipalInfo.DeniedAccess.HasFlag(AccessLevel.Edit);
}

public interface ILanguageBranchRepository
{
    IList<LanguageBranch> ListEnabled();

    LanguageBranch Load(string languageID);
}

public class LanguageBranchRepository : ILanguageBranchRepository
{
    private readonly List<LanguageBranch> _branches = new();

    public IList<LanguageBranch> ListEnabled() => _branches.Where(branch => branch.Enabled).ToList();

    /// <summary>Null for a language that was never saved.</summary>
    public LanguageBranch Load(string languageID) =>
        _branches.FirstOrDefault(branch => string.Equals(branch.LanguageID, languageID, StringComparison.OrdinalIgnoreCase));

    public void Save(LanguageBranch languageBranch)
    {
        _branches.RemoveAll(branch => branch.LanguageID == languageBranch.LanguageID);
        _branches.Add(languageBranch);
    }
}

public class ContentLanguageSetting
{
    public ContentLanguageSetting(ContentReference definedOnContent, string languageBranch)
    {
        DefinedOnContent = definedOnContent;
        LanguageBranch = languageBranch;
    }

    public ContentReference DefinedOnContent { get; set; }

    public string LanguageBranch { get; }

    public bool IsActive { get; set; }

    public ContentLanguageSetting CreateWritableClone() => (ContentLanguageSetting)MemberwiseClone();
}

public interface IContentLanguageSettingsHandler
{
    IEnumerable<ContentLanguageSetting> Get(ContentReference contentLink);

    bool IsLanguageAllowedForCreation(ContentReference contentLink, string languageID);
}

/// <summary>
/// Stores the settings and answers for them: a language with a setting on the content is allowed
/// while that setting is active, any other language while it is enabled.
/// </summary>
public class ContentLanguageSettingRepository : IContentLanguageSettingsHandler
{
    private readonly List<ContentLanguageSetting> _settings = new();
    private readonly ILanguageBranchRepository _languageBranchRepository;

    public ContentLanguageSettingRepository(ILanguageBranchRepository languageBranchRepository) =>
        _languageBranchRepository = languageBranchRepository;

    public void Save(ContentLanguageSetting setting)
    {
        _settings.RemoveAll(stored => stored.DefinedOnContent.ID == setting.DefinedOnContent.ID && stored.LanguageBranch == setting.LanguageBranch);
        _settings.Add(setting.CreateWritableClone());
    }

    public IEnumerable<ContentLanguageSetting> Get(ContentReference contentLink) =>
        _settings.Where(setting => setting.DefinedOnContent.ID == contentLink.ID).Select(setting => setting.CreateWritableClone()).ToList();

    public bool IsLanguageAllowedForCreation(ContentReference contentLink, string languageID) =>
        Get(contentLink).FirstOrDefault(setting => string.Equals(setting.LanguageBranch, languageID, StringComparison.OrdinalIgnoreCase)) is { } setting
            ? setting.IsActive
            : _languageBranchRepository.Load(languageID)?.Enabled == true;
}
