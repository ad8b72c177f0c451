/*
 * Job 2: JSON for settings dictionaries through both JSON options. Job 3: the override settings,
 * their validation at start and the branch manager they register.
 */
using System.Text.Json;
using EPiServer.Labs.LanguageManager.Business;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ViewComposition;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Talrinix.Optimizely.AIAssistant.LanguageManager;
using Xunit;

namespace LanguageManager.Tests;

public class SettingsAndOverridesTests
{
    [Fact]
    public void Settings_dictionaries_read_and_write_through_both_json_options()
    {
#pragma warning disable CS0618 // The obsolete entry point must still register the converter, once.
        // Both entry points are chained on one collection, so the Assert.Single below fails if
        // each of them adds its own converter.
        using var services = new ServiceCollection().AddLanguageManagerAIAssistant().AddLanguageManagerOpenAi().BuildServiceProvider();
#pragma warning restore CS0618
        // The sample holds one value of each JSON kind, written compactly, so the round-trip check
        // below needs the same key order and number forms.
        const string json = """{"count":42,"ratio":1.5,"name":"x","on":true,"none":null,"nested":{"a":1},"list":[1,"b"]}""";

        // The MVC option set and the minimal-API option set are checked the same way, so the
        // converter must be registered on both.
        foreach (var options in new[]
        {
            services.GetRequiredService<IOptions<Microsoft.AspNetCore.Mvc.JsonOptions>>().Value.JsonSerializerOptions,
            services.GetRequiredService<IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions>>().Value.SerializerOptions
        })
        {
            // The converter type is matched by name, and Assert.Single requires exactly one
            // instance in each option set.
            Assert.Single(options.Converters, converter => converter.GetType().Name == "SettingsDictionaryJsonConverter");
            var read = JsonSerializer.Deserialize<ISettingsDictionary>(json, options)!;
            Assert.IsType<SettingsDictionary>(read);
            // Whole numbers come back as long rather than int, so 42 is compared as 42L, while 1.5
            // comes back as a double.
            Assert.Equal(42L, read["count"]);
            Assert.Equal(1.5, read["ratio"]);
            Assert.Equal("x", read["name"]);
            Assert.Equal(true, read["on"]);
            Assert.Null(read["none"]);
            // Nested objects and arrays become plain Dictionary<string, object?> and
            // List<object?>, and the list keeps both its number and its string, so its count is 2.
            Assert.IsType<Dictionary<string, object?>>(read["nested"]);
            Assert.Equal(2, Assert.IsType<List<object?>>(read["list"]).Count);
            // Writing the dictionary back must give the input text character for character.
            Assert.Equal(json, JsonSerializer.Serialize(read, options));
            // A top-level array is not an object, so reading it as a settings dictionary must
            // throw JsonException.
            Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ISettingsDictionary>("[1]", options));
        }
    }

    /// <summary>
    /// The Site helper validates when Value is read, while the second half builds a real host so
    /// validation runs on StartAsync.
    /// </summary>
    [Fact]
    public async Task Override_settings_bind_and_register_the_branch_manager_and_bad_ones_stop_the_host()
    {
        // The colon path binds by section, so "true" lands in Translation.ForceRetranslation.
        var site = new Site(new() { ["LanguageManagerOverrides:Translation:ForceRetranslation"] = "true" });
        Assert.True(site.Services.GetRequiredService<IOptions<LanguageManagerOverrideOptions>>().Value.Translation.ForceRetranslation);
        Assert.IsType<LanguageBranchManager>(site.Manager);

        var builder = Host.CreateApplicationBuilder();
        // A whitespace-only entry counts as empty for the validator.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["LanguageManagerOverrides:ExcludedContentTypes:0"] = " " });
        builder.Services.AddCmsStandIn().AddLanguageManagerOverrides(builder.Configuration);
        using var host = builder.Build();
        // Build succeeds and only StartAsync throws, so a bad setting stops the host at start and
        // not when the provider is built.
        var error = await Assert.ThrowsAsync<OptionsValidationException>(() => host.StartAsync());
        Assert.Equal("LanguageManagerOverrides:ExcludedContentTypes cannot contain empty values.", error.Message);
    }

    /// <summary>
    /// Each row sets one key, and a null error means the settings pass; "zh" and upper-case "JA"
    /// are accepted culture keys, while "7" is rejected as a mode.
    /// </summary>
    [Theory]
    [InlineData("ExcludedProperties:Global:0", " ", "ExcludedProperties:Global cannot contain empty values.")]
    [InlineData("ExcludedProperties:ByContentType:TestPage:0", " ", "ExcludedProperties:ByContentType:TestPage cannot contain empty property names.")]
    [InlineData("PreserveSourceProperties:Global:0", " ", "PreserveSourceProperties:Global cannot contain empty values.")]
    [InlineData("PreserveSourceProperties:ByContentType:TestPage:0", " ", "PreserveSourceProperties:ByContentType:TestPage cannot contain empty property names.")]
    [InlineData("UrlSegments:Languages:not a culture!", "FromName", "UrlSegments:Languages contains an invalid culture key 'not a culture!'.")]
    [InlineData("UrlSegments:Languages:sv", "7", "UrlSegments:Languages:sv has invalid mode '7'.")]
    [InlineData("UrlSegments:Languages:zh", "FromName", null)]
    [InlineData("UrlSegments:Languages:JA", "PreserveSource", null)]
    public void The_validator_reports_the_first_bad_entry(string key, string value, string? error)
    {
        var site = new Site(new() { ["LanguageManagerOverrides:" + key] = value });
        var options = site.Services.GetRequiredService<IOptions<LanguageManagerOverrideOptions>>();

        // Reading Value runs validation, so a non-null value means no rule failed.
        if (error is null)
        {
            Assert.NotNull(options.Value);
        }
        else
        {
            // The message is the section prefix followed by the entry's own text.
            Assert.Equal("LanguageManagerOverrides:" + error, Assert.Throws<OptionsValidationException>(() => options.Value).Message);
        }
    }
}
