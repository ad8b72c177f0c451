/*
 * Stand-in for the CMS's content type and property definition store: each model class becomes a
 * content type on first use, and each of its typed properties a property definition whose backing
 * PropertyData type comes from [BackingType] or from the C# type. The same registry serves the
 * repositories and factories that the CMS resolves through dependency injection.
 */
using System.Collections.Concurrent;
using System.Reflection;
using EPiServer.Construction;
using EPiServer.Construction.Internal;
using EPiServer.Core;
using EPiServer.SpecializedProperties;

namespace EPiServer.DataAbstraction;

[AttributeUsage(AttributeTargets.Property)]
public sealed class BackingTypeAttribute : Attribute
{
    public BackingTypeAttribute(Type backingType) => BackingType = backingType;

    public Type BackingType { get; }
}

public class ContentType
{
    public int ID { get; init; }

    public Guid GUID { get; init; }

    public Type ModelType { get; init; }

    public IList<PropertyDefinition> PropertyDefinitions { get; init; }
}

public class PropertyDefinition
{
    public int ID { get; init; }

    public string Name { get; init; }

    /// <summary>The PropertyData type that holds the value.</summary>
    public Type Type { get; init; }

    /// <summary>The C# type of the model property; for a list, its item type is the list's.</summary>
    public Type ValueType { get; init; }

    public Type ItemType => ValueType.IsArray ? ValueType.GetElementType() : ValueType.GetGenericArguments().FirstOrDefault();
}

public interface IContentTypeRepository
{
    ContentType Load(int id);
}

public interface IPropertyDefinitionRepository
{
    PropertyDefinition Load(int id);
}

public class ContentModelRegistry : IContentTypeRepository, IPropertyDefinitionRepository, IPropertyDataFactory, IBlockPropertyFactory, IPropertyBlockBuilder
{
    private static readonly ConcurrentDictionary<Type, ContentType> ContentTypes = new();
    private static readonly ConcurrentDictionary<int, PropertyDefinition> PropertyDefinitions = new();
    private static int _lastId;

    public static ContentType GetContentType(Type modelType) => ContentTypes.GetOrAdd(modelType, CreateContentType);

    public static PropertyData CreateProperty(PropertyDefinition definition)
    {
        var property = definition.Type == typeof(PropertyBlock)
            ? new PropertyBlock(definition.ValueType)
            : (PropertyData)Activator.CreateInstance(definition.Type);
        property.Name = definition.Name;
        property.PropertyDefinitionID = definition.ID;
        property.IsLanguageSpecific = true;
        return property;
    }

    public ContentType Load(int id) => ContentTypes.Values.FirstOrDefault(contentType => contentType.ID == id);

    PropertyDefinition IPropertyDefinitionRepository.Load(int id) => PropertyDefinitions.GetValueOrDefault(id);

    public PropertyData CreateItemProperty(PropertyDefinition definition) =>
        CreateProperty(new PropertyDefinition { Name = definition.Name, Type = GetBackingType(definition.ItemType), ValueType = definition.ItemType });

    public BlockData Create(Guid contentTypeGuid) =>
        (BlockData)Activator.CreateInstance(ContentTypes.Values.Single(contentType => contentType.GUID == contentTypeGuid).ModelType);

    /// <summary>Gives the item property a fresh block of the list's item type.</summary>
    public void AddItemProperties(IPropertyBlock blockProperty, PropertyDefinition definition) =>
        blockProperty.Block = (BlockData)Activator.CreateInstance(definition.ItemType);

    private static ContentType CreateContentType(Type modelType)
    {
        var definitions = modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.DeclaringType.Assembly != typeof(ContentData).Assembly && property.CanWrite && property.GetIndexParameters().Length == 0)
            .Select(property => new PropertyDefinition
            {
                ID = Interlocked.Increment(ref _lastId),
                Name = property.Name,
                Type = property.GetCustomAttribute<BackingTypeAttribute>()?.BackingType ?? GetBackingType(property.PropertyType),
                ValueType = property.PropertyType
            })
            .ToList();
        foreach (var definition in definitions)
        {
            PropertyDefinitions[definition.ID] = definition;
        }

        return new ContentType { ID = Interlocked.Increment(ref _lastId), GUID = Guid.NewGuid(), ModelType = modelType, PropertyDefinitions = definitions };
    }

    /// <summary>Exact types first, then blocks, then lists: of blocks, else of plain items.</summary>
    private static Type GetBackingType(Type valueType) => valueType switch
    {
        _ when valueType == typeof(string) => typeof(PropertyString),
        _ when valueType == typeof(XhtmlString) => typeof(PropertyXhtmlString),
        _ when valueType == typeof(ContentArea) => typeof(PropertyContentArea),
        _ when valueType == typeof(LinkItem) => typeof(PropertyLinkItem),
        _ when valueType == typeof(LinkItemCollection) => typeof(PropertyLinkCollection),
        _ when valueType == typeof(DateTime) => typeof(PropertyDate),
        _ when typeof(BlockData).IsAssignableFrom(valueType) => typeof(PropertyBlock),
        _ when valueType.GetInterface("IEnumerable`1")?.GetGenericArguments()[0] is { } itemType =>
            typeof(BlockData).IsAssignableFrom(itemType) ? typeof(PropertyCollection) : typeof(PropertyList<>).MakeGenericType(itemType),
        _ => throw new NotSupportedException($"No property type for {valueType}.")
    };
}
