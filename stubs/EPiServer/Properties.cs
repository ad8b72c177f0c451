/*
 * Stand-in for the CMS's property types: a PropertyData holds one value of a content item, and
 * PropertyDataCollection holds a content item's properties by name.
 */
using System.Collections;
using EPiServer.Data.Entity;

namespace EPiServer.Core;

public enum PropertyDataType
{
    Number,
    Date,
    String,
    LongString,
    Json,
    Block,
    ContentArea,
    LinkCollection
}

public abstract class PropertyData
{
    public string Name { get; set; }

    public int PropertyDefinitionID { get; set; }

    public bool IsLanguageSpecific { get; set; }

    public bool IsMetaData { get; set; }

    public abstract PropertyDataType Type { get; }

    public abstract Type PropertyValueType { get; }

    public virtual object Value { get; set; }

    public string ToWebString() => Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Copies the value too, so that the clone and the original share no writable object.
    /// </summary>
    public PropertyData CreateWritableClone()
    {
        var clone = (PropertyData)MemberwiseClone();
        clone.Value = Copy(Value);
        return clone;
    }

    private static object Copy(object value)
    {
        if (value is IReadOnly readOnly)
        {
            return readOnly.CreateWritableClone();
        }

        if (value is not IList list || !list.GetType().IsGenericType)
        {
            return value;
        }

        var copy = (IList)Activator.CreateInstance(list.GetType());
        foreach (var item in list)
        {
            copy.Add(Copy(item));
        }

        return copy;
    }
}

public class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly List<PropertyData> _properties = new();

    /// <summary>Null when the content has no property of that name.</summary>
    public PropertyData this[string name] =>
        _properties.FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Add(PropertyData property) => _properties.Add(property);

    public PropertyDataCollection CreateWritableClone()
    {
        var clone = new PropertyDataCollection();
        clone._properties.AddRange(_properties.Select(property => property.CreateWritableClone()));
        return clone;
    }

    public IEnumerator<PropertyData> GetEnumerator() => _properties.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A short string: a value longer than 255 characters is refused.
/// </summary>
public class PropertyString : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.String;

    public override Type PropertyValueType => typeof(string);

    public override object Value
    {
        get => base.Value;
        set
        {
            if (value is string text && text.Length > 255)
            {
                throw new EPiServerException($"String length of property '{Name}' exceeded the maximum of 255 characters.");
            }

            base.Value = value;
        }
    }
}

public class PropertyLongString : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.LongString;

    public override Type PropertyValueType => typeof(string);
}

public class PropertyXhtmlString : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.LongString;

    public override Type PropertyValueType => typeof(XhtmlString);
}

public class PropertyList<T> : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Json;

    public override Type PropertyValueType => typeof(IList<T>);
}

/// <summary>
/// A list of items, such as blocks, whose item type the property definition names.
/// </summary>
public class PropertyCollection : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Json;

    public override Type PropertyValueType => typeof(IList);
}

public interface IPropertyBlock : IContentData
{
    BlockData Block { get; set; }
}

/// <summary>
/// A block held in a property; it always holds an instance of its block type.
/// </summary>
public class PropertyBlock : PropertyData, IPropertyBlock
{
    private readonly Type _blockType;

    public PropertyBlock(Type blockType)
    {
        _blockType = blockType;
        Value = Activator.CreateInstance(blockType);
    }

    public override PropertyDataType Type => PropertyDataType.Block;

    public override Type PropertyValueType => _blockType;

    public BlockData Block { get => (BlockData)Value; set => Value = value; }

    public PropertyDataCollection Property => Block.Property;
}

public class PropertyContentArea : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.ContentArea;

    public override Type PropertyValueType => typeof(ContentArea);
}
