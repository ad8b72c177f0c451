/*
 * Stand-in for the CMS's specialized property types: links, and the value types that are never
 * translated (dates, GUIDs, URLs, selections and the like).
 */
using EPiServer.Core;
using EPiServer.Data.Entity;

namespace EPiServer.SpecializedProperties;

public class LinkItem : IReadOnly
{
    public string Href { get; set; }

    public string Text { get; set; }

    public string Title { get; set; }

    public object Clone() => MemberwiseClone();

    public object CreateWritableClone() => Clone();
}

public class LinkItemCollection : List<LinkItem>, IReadOnly
{
    public object CreateWritableClone()
    {
        var clone = new LinkItemCollection();
        clone.AddRange(this.Select(item => (LinkItem)item.Clone()));
        return clone;
    }
}

public class PropertyLinkItem : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.LongString;

    public override Type PropertyValueType => typeof(LinkItem);
}

public class PropertyLinkCollection : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.LinkCollection;

    public override Type PropertyValueType => typeof(LinkItemCollection);
}

public class PropertyDate : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Date;

    public override Type PropertyValueType => typeof(DateTime);
}

public class PropertyGuid : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.String;

    public override Type PropertyValueType => typeof(Guid);
}

public class PropertyTimeSpan : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.Number;

    public override Type PropertyValueType => typeof(TimeSpan);
}

public class PropertyBlob : PropertyData
{
    public override PropertyDataType Type => PropertyDataType.String;

    public override Type PropertyValueType => typeof(byte[]);
}

public class PropertyUrl : PropertyLongString
{
}

public class PropertyDropDownList : PropertyString
{
}

public class PropertyAppSettings : PropertyString
{
}

public class PropertyAppSettingsMultiple : PropertyLongString
{
}

public class PropertyCheckBoxList : PropertyLongString
{
}

public class PropertyLanguage : PropertyString
{
}

public class PropertySelector : PropertyLongString
{
}
