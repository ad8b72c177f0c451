/*
 * Stand-in for the CMS's builder of list item blocks; ContentModelRegistry implements it.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Construction.Internal;

public interface IPropertyBlockBuilder
{
    void AddItemProperties(IPropertyBlock blockProperty, PropertyDefinition definition);
}
