/*
 * Registers SettingsDictionaryJsonConverter with both of the JSON pipelines ASP.NET Core uses: the
 * MVC controller serializer options and the HTTP JSON options used by minimal APIs. The older
 * AddLanguageManagerOpenAi entry point only forwards to AddLanguageManagerAIAssistant. It also binds
 * the AI Assistant options and registers the services that translate through it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager;

using System.Linq;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.Shell.ViewComposition;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Services;

public static class ServiceCollectionExtensions
{
    [Obsolete("Use AddLanguageManagerAIAssistant instead")]
    public static IServiceCollection AddLanguageManagerOpenAi(this IServiceCollection services)
    {
        return services.AddLanguageManagerAIAssistant();
    }

    public static IServiceCollection AddLanguageManagerAIAssistant(this IServiceCollection services)
    {
        services.AddOptions<AIAssistantOptions>().BindConfiguration(AIAssistantOptions.SectionName);
        // One AILanguageManagerService per application, since it keeps the request counter.
        services.TryAddSingleton<AILanguageManagerService>();
        services.TryAddSingleton<TranslationService>();
        services.TryAddSingleton<TokenService>();

        services.Configure<JsonOptions>(options =>
        {
            // The type check makes repeated calls idempotent, so the converter is added at most
            // once per options instance.
            if (!options.JsonSerializerOptions.Converters
                .Any(converter => converter is SettingsDictionaryJsonConverter))
            {
                options.JsonSerializerOptions.Converters.Add(new SettingsDictionaryJsonConverter());
            }
        });

        // The same guard applies here because these options are configured separately from the MVC
        // ones.
        services.ConfigureHttpJsonOptions(options =>
        {
            if (!options.SerializerOptions.Converters
                .Any(converter => converter is SettingsDictionaryJsonConverter))
            {
                options.SerializerOptions.Converters.Add(new SettingsDictionaryJsonConverter());
            }
        });

        return services;
    }
}
