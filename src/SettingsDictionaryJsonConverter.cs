/*
 * Converts ISettingsDictionary values to and from JSON objects without referencing the concrete
 * dictionary class at compile time. Reading creates an instance of the class found by name and
 * fills it through whichever add or indexer member it exposes. Writing collects the keys, looks up
 * each value by reflection and serializes the values with the same options, so nested settings
 * dictionaries pass back through this converter.
 */
using System.Linq;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager;

using System.Collections;
using System.Collections.Generic;
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.Shell.ViewComposition;

internal sealed class SettingsDictionaryJsonConverter : JsonConverter<ISettingsDictionary>
{
    /// <summary>
    /// Resolved once per process by assembly-qualified name, trying two assemblies in turn; it is
    /// null when neither loads, and then reading a non-null object fails while writing still works.
    /// </summary>
    private static readonly Type? SettingsDictionaryType = Type.GetType(
        "EPiServer.Shell.ViewComposition.SettingsDictionary, EPiServer.Shell"
    ) ?? Type.GetType(
        "EPiServer.Shell.ViewComposition.SettingsDictionary, EPiServer.Shell.UI"
    );

    public override ISettingsDictionary? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("Expected an object when deserializing ISettingsDictionary.");
        }

        var dictionary = CreateSettingsDictionary();

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return dictionary;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                continue;
            }

            var propertyName = reader.GetString();
            // Moves from the property name onto its value. For an object or array the serializer
            // then consumes the whole nested structure and leaves the reader on its closing token,
            // so the loop's next Read lands on the following property.
            reader.Read();

            var value = ReadValue(ref reader, options);
            AddValue(dictionary, propertyName!, value);
        }

        return dictionary;
    }

    public override void Write(
        Utf8JsonWriter writer,
        ISettingsDictionary value,
        JsonSerializerOptions options
    )
    {
        writer.WriteStartObject();

        var keys = GetKeys(value);

        foreach (var key in keys)
        {
            writer.WritePropertyName(key);
            var item = GetValue(value, key);

            JsonSerializer.Serialize(writer, item, options);
        }

        writer.WriteEndObject();
    }

    private static ISettingsDictionary CreateSettingsDictionary()
    {
        if (SettingsDictionaryType is null)
        {
            throw new JsonException(
                "Unable to locate the EPiServer Shell settings dictionary implementation."
            );
        }

        var instance = Activator.CreateInstance(SettingsDictionaryType);

        return instance as ISettingsDictionary
            ?? throw new JsonException(
                "The EPiServer Shell settings dictionary implementation did not implement ISettingsDictionary."
            );
    }

    private static object? ReadValue(
        ref Utf8JsonReader reader,
        JsonSerializerOptions options
    )
    {
        // Scalars map to CLR primitives; a nested object becomes Dictionary<string, object?> and
        // an array becomes List<object?>, whose own elements come back as whatever the serializer
        // produces for object, by default JsonElement.
        return reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => TryReadNumber(reader),
            JsonTokenType.StartObject => JsonSerializer.Deserialize<Dictionary<string, object?>>(ref reader, options),
            JsonTokenType.StartArray => JsonSerializer.Deserialize<List<object?>>(ref reader, options),
            _ => JsonSerializer.Deserialize<object?>(ref reader, options)
        };
    }

    /// <summary>
    /// Whole numbers that fit in a long stay integral, so 42 reads as 42L, while 1.5 fails
    /// TryGetInt64 and becomes the double 1.5. The reader is a copy, but only the current token is
    /// read, so the caller's position is unaffected.
    /// </summary>
    private static object? TryReadNumber(Utf8JsonReader reader)
    {
        if (reader.TryGetInt64(out var longValue))
        {
            return longValue;
        }

        return reader.GetDouble();
    }

    private static void AddValue(
        ISettingsDictionary dictionary,
        string propertyName,
        object? value
    )
    {
        // Properties with an empty name are dropped silently rather than added.
        if (string.IsNullOrEmpty(propertyName))
        {
            return;
        }

        // Tries, in order, a public Add(string, object), a settable string indexer and the
        // non-generic IDictionary interface, and throws only when none of them is available.
        var addMethod = dictionary.GetType().GetMethod(
            "Add",
            new[] { typeof(string), typeof(object) }
        );

        if (addMethod is not null)
        {
            addMethod.Invoke(dictionary, new[] { propertyName, value });

            return;
        }

        var indexer = dictionary.GetType().GetProperty(
            "Item",
            new[] { typeof(string) }
        );

        if (indexer?.SetMethod is not null)
        {
            indexer.SetValue(dictionary, value, new object[] { propertyName });

            return;
        }

        if (dictionary is IDictionary nonGenericDictionary)
        {
            nonGenericDictionary.Add(propertyName, value);

            return;
        }

        throw new JsonException(
            $"Unable to populate the EPiServer Shell settings dictionary for key '{propertyName}'."
        );
    }

    private static IEnumerable<string> GetKeys(ISettingsDictionary value)
    {
        // Keys are copied to an array up front; when neither enumeration nor a Keys property is
        // found, the result is empty and Write emits {}.
        if (value is IEnumerable<KeyValuePair<string, object?>> enumerable)
        {
            return enumerable.Select(entry => entry.Key).ToArray();
        }

        var keysProperty = value.GetType().GetProperty("Keys");

        if (keysProperty?.GetValue(value) is IEnumerable untyped)
        {
            return untyped
                .Cast<object?>()
                .Where(key => key is not null)
                .Select(key => key!.ToString()!)
                .ToArray();
        }

        return Array.Empty<string>();
    }

    private static object? GetValue(ISettingsDictionary value, string key)
    {
        // Looks up the string indexer's getter by reflection first; a dictionary that offers
        // neither that nor IDictionary<string, object?> yields null, which is written as JSON
        // null.
        var indexer = value.GetType().GetMethod(
            "get_Item",
            new[] { typeof(string) }
        );

        if (indexer is not null)
        {
            return indexer.Invoke(value, new object[] { key });
        }

        if (value is IDictionary<string, object?> typed)
        {
            return typed[key];
        }

        return null;
    }
}
