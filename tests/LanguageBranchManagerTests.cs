/*
 * Job 4: LanguageBranchManager, resolved as ILanguageBranchManager and called as the Language
 * Manager calls it: creating, deleting, toggling and listing branches, copying and translating.
 */
using System.ComponentModel;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Labs.LanguageManager.Business.Providers;
using EPiServer.Labs.LanguageManager.Models;
using EPiServer.Security;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LanguageManager.Tests;

public class LanguageBranchManagerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Site and in-memory
    /// content.
    /// </summary>
    private readonly Site _site = new();

    /// <summary>
    /// The page is published in the site's master language, "en", as the later assertions on
    /// IsMaster and GetMasterLanguageName show.
    /// </summary>
    private ContentReference PublishPage() => _site.Publish(new TestPage { Name = "Hello", Title = "Title", Body = new XhtmlString("<p>Body</p>") });

    [Fact]
    public void CreateLanguageBranch_names_the_branch_after_the_master_language()
    {
        var link = PublishPage();

        Assert.True(_site.Manager.CreateLanguageBranch(link, "sv", out var created));

        // The branch keeps the master's content ID, so it is the same item in another language,
        // and its name is copied from the master.
        Assert.Equal(link.ID, created.ID);
        Assert.Equal("Hello", _site.Branch<TestPage>(link)!.Name);
    }

    [Fact]
    public async Task Denied_access_or_a_language_that_is_not_allowed_gives_false()
    {
        var link = PublishPage();
        // The content has no language settings yet, so this first toggle saves "de" as inactive
        // (see the toggling test). That makes "de" not allowed for creation.
        _site.Manager.ToggleLanguageBranchActivation(link, "de");

        Assert.False(_site.Manager.CreateLanguageBranch(link, "de", out var notAllowed));
        Assert.False((await _site.Manager.CopyDataFromMasterBranch(link, "en", "de", null!)).Result);
        // "sv" has no setting and is enabled, so it would be allowed. Denying Create alone makes
        // both creating and translating into it fail.
        PrincipalInfo.DeniedAccess = AccessLevel.Create;
        Assert.False(_site.Manager.CreateLanguageBranch(link, "sv", out var denied));
        Assert.False((await _site.Manager.TranslateAndCopyDataFromMasterBranch(link, "en", "en", "sv", "sv")).Result);
        // On failure the out reference is null and no branch exists.
        Assert.Null(notAllowed);
        Assert.Null(denied);
        Assert.Null(_site.Branch<TestPage>(link));
    }

    [Fact]
    public void DeleteLanguageBranch_removes_the_branch_unless_the_delete_is_cancelled()
    {
        var link = PublishPage();
        _site.Manager.CreateLanguageBranch(link, "sv", out _);

        // A handler that sets Cancel on DeletingLanguageBranch makes the delete return false and
        // leave the branch in place.
        EventHandler<CancelEventArgs> cancel = (_, e) => e.Cancel = true;
        _site.Repository.DeletingLanguageBranch += cancel;
        Assert.False(_site.Manager.DeleteLanguageBranch(link, "sv"));
        Assert.NotNull(_site.Branch<TestPage>(link));

        _site.Repository.DeletingLanguageBranch -= cancel;
        // The padded " sv " still finds the branch once the handler is removed.
        Assert.True(_site.Manager.DeleteLanguageBranch(link, " sv "));
        Assert.Null(_site.Branch<TestPage>(link));
    }

    [Fact]
    public void Toggling_saves_a_new_setting_inactive_without_settings_and_active_beside_others()
    {
        var link = PublishPage();
        var settings = _site.Services.GetRequiredService<IContentLanguageSettingsHandler>();

        // The return value is the new active state. "sv" is toggled while the content has no
        // settings, so it is saved inactive and returns false. The inactive setting then outweighs
        // the enabled branch in IsLanguageAllowedForCreation.
        Assert.False(_site.Manager.ToggleLanguageBranchActivation(link, "sv"));
        Assert.False(settings.IsLanguageAllowedForCreation(link, "sv"));
        // "de" is toggled with another setting already present, so it is saved active and returns
        // true. Toggling "sv" again flips it to active.
        Assert.True(_site.Manager.ToggleLanguageBranchActivation(link, "de"));
        Assert.True(_site.Manager.ToggleLanguageBranchActivation(link, "sv"));
        Assert.True(settings.IsLanguageAllowedForCreation(link, "sv"));
        // Every stored setting is defined on the content itself.
        Assert.All(settings.Get(link), setting => Assert.Equal(link, setting.DefinedOnContent));
    }

    [Fact]
    public async Task GetSystemEnabledLanguages_lists_each_enabled_language_with_its_state()
    {
        var link = PublishPage();
        _site.Manager.CreateLanguageBranch(link, "sv", out var created);
        // The pause lets the forced new version get a later Saved time than the version made by
        // CreateLanguageBranch. The Max at the check of SavedDateTime then picks the newer
        // version.
        await Task.Delay(20);
        var branch = (TestPage)_site.Branch<TestPage>(link)!.CreateWritableClone();
        // AccessLevel.NoAccess asks for no access check on this save.
        _site.Repository.Save(branch, SaveAction.Save | SaveAction.ForceNewVersion, AccessLevel.NoAccess);

        var languages = _site.Manager.GetSystemEnabledLanguages(link).ToDictionary(language => language.LanguageID);

        // One entry for each enabled language, created or not, keyed by language ID.
        Assert.Equal(new[] { "en", "sv", "sv-FI", "de" }, languages.Keys);
        var english = languages["en"];
        Assert.True(english.IsMaster && english.IsCreated && english.IsCurrent && english.IsPublished && english.IsActive && english.CanEdit);
        Assert.Equal((int)VersionStatus.Published, english.VersionStatus);
        Assert.NotNull(english.PublishedDateTime);
        // The fragment is the language query followed by the content's edit-view context, built
        // from the content ID.
        Assert.Equal($"?language=en#context=epi.cms.contentdata:///{link.ID}", english.LinkFragment);
        var swedish = languages["sv"];
        // The new Swedish branch exists but is unpublished, so it has no published date and its
        // saved date is that of its newest version.
        Assert.True(swedish.IsCreated && !swedish.IsMaster && !swedish.IsPublished);
        Assert.Null(swedish.PublishedDateTime);
        Assert.Equal(_site.Repository.List(link, "sv").Max(version => version.Saved), swedish.SavedDateTime);
        Assert.False(languages["de"].IsCreated);
        // With Edit denied, CanEdit turns false; the first entry is checked.
        PrincipalInfo.DeniedAccess = AccessLevel.Edit;
        Assert.False(_site.Manager.GetSystemEnabledLanguages(link).First().CanEdit);
    }

    [Fact]
    public async Task CopyDataFromMasterBranch_copies_without_translating_and_can_publish()
    {
        var link = PublishPage();

        // No transform is passed, so values are copied as they are, and autoPublish publishes the
        // new branch.
        var result = await _site.Manager.CopyDataFromMasterBranch(link, "en", "sv", null!, autoPublish: true);

        var branch = _site.Branch<TestPage>(link)!;
        Assert.True(result.Result);
        Assert.Equal(result.ContentLink, branch.ContentLink);
        Assert.Equal(VersionStatus.Published, branch.Status);
        // Name, short string and XHTML body all arrive unchanged.
        Assert.Equal(("Hello", "Title", "<p>Body</p>"), (branch.Name, branch.Title, branch.Body.ToString()));
    }

    [Fact]
    public async Task TranslateAndCopyDataFromMasterBranch_translates_the_name_and_text_into_a_new_branch()
    {
        var link = PublishPage();

        var branch = await _site.Translate(link);

        // Each translated value carries the "[sv]" prefix, and the master keeps its original
        // title.
        Assert.Equal(("[sv]Hello", "[sv]Title", "[sv]<p>Body</p>"), (branch.Name, branch.Title, branch.Body.ToString()));
        Assert.Equal("Title", _site.Repository.Get<TestPage>(link).Title);
    }

    [Fact]
    public async Task TranslateStringList_translates_each_string_in_order_cuts_dollar_pairs_and_passes_on_a_failure()
    {
        // " one$ $ " loses its trailing "$ $ " but keeps its leading space, so the tag translator
        // gives "[sv] one". Results keep the input order.
        var strings = await _site.Manager.TranslateStringList(new List<string> { " one$ $ ", "two" }, new TagTranslator(), "en", "sv");

        Assert.Equal(new[] { "[sv] one", "[sv]two" }, strings);
        // A value that is not a string list comes back unchanged: 42 gives 42.
        Assert.Equal(42, await _site.Manager.TranslateStringList(42, new TagTranslator(), "en", "sv"));
        // An array counts as a list too. The TimeoutException thrown for "two" propagates to the
        // caller rather than becoming a failed result.
        await Assert.ThrowsAsync<TimeoutException>(() => _site.Manager.TranslateStringList(new[] { "one", "two" }, new FailingTranslator(), "en", "sv"));
    }

    /// <summary>
    /// Translate throws NotSupportedException, so seeing TimeoutException rather than that proves
    /// the manager calls TranslateAsync.
    /// </summary>
    private sealed class FailingTranslator : IMachineTranslatorProvider
    {
        public string DisplayName => "Failing";

        public bool Initialize(ITranslatorProviderConfig config) => true;

        public TranslateTextResult Translate(string inputText, string fromLang, string toLang) => throw new NotSupportedException();

        public Task<TranslateTextResult> TranslateAsync(string inputText, string fromLang, string toLang) => inputText == "two"
            ? Task.FromException<TranslateTextResult>(new TimeoutException("The translator timed out."))
            : Task.FromResult(new TranslateTextResult { IsSuccess = true, Text = inputText });
    }

    [Fact]
    public void Published_or_common_draft_version_and_master_language_name()
    {
        var link = PublishPage();
        _site.Manager.CreateLanguageBranch(link, "sv", out _);

        Assert.Equal(VersionStatus.Published, ((IVersionable)_site.Manager.GetPublishedOrCommonDraftVersion(link, "en")).Status);
        // A branch that was created but not yet published is returned as its CheckedOut common
        // draft. A language with no branch gives null.
        Assert.Equal(VersionStatus.CheckedOut, ((IVersionable)_site.Manager.GetPublishedOrCommonDraftVersion(link, "sv")).Status);
        Assert.Null(_site.Manager.GetPublishedOrCommonDraftVersion(link, "de"));
        Assert.True(_site.Manager.GetMasterLanguageName(link, out var languageID, out var twoLetterName));
        Assert.Equal(("en", "en"), (languageID, twoLetterName));
        // Content that does not exist still returns true, with both names empty.
        Assert.True(_site.Manager.GetMasterLanguageName(new ContentReference(999), out languageID, out twoLetterName));
        Assert.Equal(("", ""), (languageID, twoLetterName));
    }
}
