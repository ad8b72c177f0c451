/*
 * Stand-in for the CMS's property and block factories; ContentModelRegistry implements them.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Construction;

public interface IPropertyDataFactory
{
    PropertyData CreateItemProperty(PropertyDefinition definition);
}

public interface IBlockPropertyFactory
{
    BlockData Create(Guid contentTypeGuid);
}
