/*
 * The override rules that TranslateAndCopyDataFromMasterBranch applies: excluded content types and
 * properties, preserved properties, skipping existing translations, URL segment modes, and the
 * nested content, lists and links it walks.
 */
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.SpecializedProperties;
using Xunit;

namespace LanguageManager.Tests;

public class TranslationRulesTests
{
    /// <summary>
    /// Every setting key in these tests sits under this section prefix.
    /// </summary>
    private const string Overrides = "LanguageManagerOverrides:";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task An_excluded_content_type_is_neither_branched_nor_translated_exactly_or_when_derived(bool applyToDerived)
    {
        // The content type is named by its full type name, and the flag decides whether
        // DerivedPage falls under the same exclusion.
        var site = new Site(new()
        {
            [Overrides + "ExcludedContentTypes:0"] = typeof(TestPage).FullName,
            [Overrides + "ApplyToDerivedContentTypes"] = applyToDerived.ToString()
        });
        var exact = site.Publish(new TestPage { Name = "Exact", Title = "Title" });
        var derived = site.Publish(new DerivedPage { Name = "Derived", Title = "Title" });

        var result = await site.Manager.TranslateAndCopyDataFromMasterBranch(exact, "en", "en", "sv", "sv");
        await site.Manager.TranslateAndCopyDataFromMasterBranch(derived, "en", "en", "sv", "sv");

        // Skipping an excluded page still reports success and returns the source link.
        Assert.Equal((true, exact), (result.Result, result.ContentLink));
        Assert.Null(site.Branch<TestPage>(exact));
        // With the flag true, DerivedPage is excluded too and has no sv branch, so the title is
        // null; with false it is translated to "[sv]Title".
        Assert.Equal(applyToDerived ? null : "[sv]Title", site.Branch<TestPage>(derived)?.Title);
    }

    [Fact]
    public async Task Excluded_properties_stay_empty_and_preserved_ones_keep_the_source_value()
    {
        // Global entries apply to every type and ByContentType entries only to the type whose full
        // name is the key; "shop.Author" applies only to content whose link has the provider name
        // shop.
        var site = new Site(new()
        {
            [Overrides + "ExcludedProperties:Global:0"] = "Note",
            [Overrides + "ExcludedProperties:ByContentType:" + typeof(TeaserBlock).FullName + ":0"] = "Heading",
            [Overrides + "PreserveSourceProperties:Global:0"] = "shop.Author",
            [Overrides + "PreserveSourceProperties:ByContentType:" + typeof(TestPage).FullName + ":0"] = "PageName"
        });
        var link = site.Publish(new TestPage
        {
            Name = "Hello", Title = "Title", Note = "Note", Author = "Ann", Code = "C-1", Website = "http://example.com/",
            Teaser = new TeaserBlock { Heading = "Teaser" }, Faq = new List<FaqItem> { new() { Question = "Why?", Key = "why" } }
        });

        // The copy of the link carries ProviderName "shop", so the "shop.Author" rule applies.
        var branch = await site.Translate(link with { ProviderName = "shop" });

        // Traced per property: Title is translated, Note is excluded and stays null, Author is
        // preserved as "Ann", Code is ignored and copied, and the URL is copied.
        Assert.Equal(("[sv]Title", null, "Ann", "C-1", "http://example.com/"), (branch.Title, branch.Note, branch.Author, branch.Code, branch.Website));
        // The per-type PageName rule keeps the name "Hello" instead of translating it.
        Assert.Equal("Hello", branch.Name);
        // The Heading exclusion for TeaserBlock reaches into the block nested in the page.
        Assert.Null(branch.Teaser.Heading);
        // Inside a list of plain objects the ignored Key is still copied while Question is
        // translated.
        Assert.Equal(("[sv]Why?", "why"), (branch.Faq[0].Question, branch.Faq[0].Key));
        // This page's link has no shop provider, so "shop.Author" does not apply and Author is
        // translated to "[sv]Ann".
        Assert.Equal("[sv]Ann", (await site.Translate(site.Publish(new TestPage { Name = "Other", Author = "Ann" }))).Author);
    }

    /// <summary>
    /// Rows are (force, meaningful, translated): a real existing title is kept, a whitespace-only
    /// one counts as empty and is translated, and forcing translates even over a real value.
    /// </summary>
    [Theory]
    [InlineData(false, true, false)]
    [InlineData(false, false, true)]
    [InlineData(true, true, true)]
    public async Task Existing_translations_are_skipped_unless_empty_or_retranslation_is_forced(bool force, bool meaningful, bool translated)
    {
        var site = new Site(new() { [Overrides + "Translation:ForceRetranslation"] = force.ToString() });
        var link = site.Publish(new TestPage { Name = "Hello", Title = "Title" });
        // A block property always holds a block, which counts as a value, unless it is cleared.
        site.Publish(new TestPage { ContentLink = link, Title = meaningful ? "Befintlig" : " ", Teaser = null! }, "sv");

        var branch = await site.Translate(link);

        Assert.Equal(translated ? "[sv]Title" : meaningful ? "Befintlig" : " ", branch.Title);
    }

    /// <summary>
    /// Traced rows for page name "Contact" and source segment "about-us": sv=PreserveSource keeps
    /// "about-us"; sv=FromName gives "svcontact"; a de rule leaves sv at "svabout-us"; sv-FI with
    /// only an sv rule falls back to sv and keeps "about-us"; and an sv-FI rule of its own wins,
    /// giving "sv-ficontact".
    /// </summary>
    [Theory]
    [InlineData("sv=PreserveSource", "sv", "about-us")]
    [InlineData("sv=FromName", "sv", "svcontact")]
    [InlineData("de=PreserveSource", "sv", "svabout-us")]
    [InlineData("sv=PreserveSource", "sv-FI", "about-us")]
    [InlineData("sv=PreserveSource;sv-FI=FromName", "sv-FI", "sv-ficontact")]
    public async Task The_url_segment_follows_the_mode_of_the_language_then_of_its_two_letter_name(string modes, string language, string segment)
    {
        // Splits "a=b;c=d" into one UrlSegments:Languages entry per language.
        var site = new Site(modes.Split(';').Select(mode => mode.Split('=')).ToDictionary(mode => Overrides + "UrlSegments:Languages:" + mode[0], mode => (string?)mode[1]));
        var page = new TestPage { Name = "Contact" };
        // TestPage has no typed property for the segment, so it is set through the property
        // collection.
        page.Property["PageURLSegment"].Value = "about-us";

        var branch = await site.Translate(site.Publish(page), language);

        Assert.Equal(segment, branch.Property["PageURLSegment"].Value);
    }

    [Fact]
    public async Task Nested_blocks_block_lists_and_inline_blocks_are_translated_and_shared_blocks_only_referenced()
    {
        // Excluding SharedTeaserBlock by type means the shared block gets no sv branch and the
        // page's content area keeps only a link to it.
        var site = new Site(new() { [Overrides + "ExcludedContentTypes:0"] = typeof(SharedTeaserBlock).FullName });
        var shared = site.Publish(new SharedTeaserBlock { Name = "Shared", Heading = "Shared" });
        var area = new ContentArea();
        // The inline block's display name in RenderSettings is translated along with the block, as
        // the assertions below check.
        area.Items.Add(new ContentAreaItem { InlineBlock = new TeaserBlock { Heading = "Inline" }, RenderSettings = { ["data-inlineblockname"] = "Inline block" } });
        area.Items.Add(new ContentAreaItem { ContentLink = shared });
        area.Items.Add(new ContentAreaItem { InlineBlock = new TeaserBlock { Heading = "Last" } });
        var link = site.Publish(new TestPage
        {
            Name = "Blocks",
            Teaser = new TeaserBlock { Heading = "Nested" },
            Teasers = new List<TeaserBlock> { new() { Heading = "First" }, new() { Heading = "Second" } },
            Area = area
        });

        var branch = await site.Translate(link);

        Assert.Equal("[sv]Nested", branch.Teaser.Heading);
        Assert.Equal(new[] { "[sv]First", "[sv]Second" }, branch.Teasers.Select(teaser => teaser.Heading));
        Assert.Equal("[sv]Inline", ((TeaserBlock)branch.Area.Items[0].InlineBlock).Heading);
        Assert.Equal("[sv]Inline block", branch.Area.Items[0].RenderSettings["data-inlineblockname"]);
        // The shared item still points at the original link.
        Assert.Equal(shared, branch.Area.Items[1].ContentLink);
        Assert.Equal("[sv]Last", ((TeaserBlock)branch.Area.Items[2].InlineBlock).Heading);
        Assert.Null(site.Branch<SharedTeaserBlock>(shared));
        // The source page's nested block is unchanged, so the branch was built from copies.
        Assert.Equal("Nested", site.Repository.Get<TestPage>(link).Teaser.Heading);
    }

    [Fact]
    public async Task Links_lists_and_long_strings_are_translated_without_changing_the_source()
    {
        var site = new Site();
        var link = site.Publish(new TestPage
        {
            Name = "Links",
            Title = new string('t', 255),
            Link = new LinkItem { Href = "/a", Text = "Text", Title = "Tip" },
            Links = new LinkItemCollection { new() { Href = "/b", Text = "More" } },
            Tags = new List<string> { "red", "blue" }
        });

        var branch = await site.Translate(link);

        // Input is 255 characters, and "[sv]" plus the input would be 259, so the result is cut to
        // 255, with the 4-character tag kept and 251 't' left.
        Assert.Equal("[sv]" + new string('t', 251), branch.Title);
        // Href is copied as is, while Text and Title are translated.
        Assert.Equal(("/a", "[sv]Text", "[sv]Tip"), (branch.Link.Href, branch.Link.Text, branch.Link.Title));
        Assert.Equal(("/b", "[sv]More"), (branch.Links[0].Href, branch.Links[0].Text));
        Assert.Equal(new[] { "[sv]red", "[sv]blue" }, branch.Tags);
        // The source page's link items keep their original text.
        Assert.Equal(("Text", "More"), (site.Repository.Get<TestPage>(link).Link.Text, site.Repository.Get<TestPage>(link).Links[0].Text));
    }
}
