/*
 * Creates, deletes, toggles and lists the language branches of content, and copies one language
 * version into another, optionally passing text through a machine translator. The constructor
 * reads the override options once and turns them into case-insensitive lookup sets of excluded and
 * preserved property names and a list of resolved excluded types. The copy path checks these for
 * every property. Plain copy and translation both go through ExecuteCopy. It checks access, loads
 * the source and any existing target, may skip the work or create the branch, sets Name and URL
 * segment, and then lets CopyDataForNestedContentRecursive walk every property, nested block, list
 * and content area before saving. The translate delegate sends PropertyData through
 * TranslatePropertyValue and plain values through TranslateString, and both end at the configured
 * translator provider.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using EPiServer;
using EPiServer.Construction;
using EPiServer.Construction.Internal;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Globalization;
using EPiServer.Logging;
using EPiServer.Labs.LanguageManager.Business;
using EPiServer.Labs.LanguageManager.Business.Providers;
using EPiServer.Labs.LanguageManager.Configuration;
using EPiServer.Labs.LanguageManager.Models;
using EPiServer.Labs.LanguageManager.ViewModels;
using EPiServer.Security;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager;

public class LanguageBranchManager : ILanguageBranchManager
{
	/// <summary>
	/// Reflection handle to the protected object.MemberwiseClone. TranslateObjectList uses it to
	/// make shallow copies of list items of any type, so translated text is written to a copy and
	/// the source item keeps its original values.
	/// </summary>
	private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod(
		name: "MemberwiseClone",
		bindingAttr: BindingFlags.Instance | BindingFlags.NonPublic
	)!;

	private static readonly Random RandomGenerator = new();
	private readonly IOptions<UrlSegmentOptions> _urlSegmentOptions;

	private readonly IContentRepository _contentRepository;
	private readonly IContentVersionRepository _contentVersionRepository;
	private readonly ILanguageBranchRepository _languageRepository;
	private readonly ContentLanguageSettingRepository _contentLanguageSettingRepository;
	private readonly IPropertyDefinitionRepository _propertyDefinitionRepository;
	private readonly IPropertyDataFactory _propertyDataFactory;
	private readonly IPropertyBlockBuilder _propertyBlockBuilder;
	private readonly IMachineTranslatorManager _machineTranslatorManager;
	private readonly IBlockPropertyFactory _blockPropertyFactory;
	private readonly IContentTypeRepository _contentTypeRepository;
	private readonly IContentLanguageSettingsHandler _langSettingHandler;
	private readonly ILanguageManagerConfig _config;
	private readonly IOptions<LanguageManagerOverrideOptions> _overrideOptions;
	private readonly IUrlSegmentGenerator _urlSegmentGenerator;
	private readonly ILogger<LanguageBranchManager> _logger;
	/// <summary>
	/// These lookups are built once in the constructor from the options value at that moment.
	/// Property names are matched case-insensitively, either bare ("Title") or qualified by
	/// provider name ("CatalogContent.SeoUri"). The dictionaries map a configured type name to the
	/// property names that apply only to that type.
	/// </summary>
	private readonly HashSet<string> _globalExcludedProperties;
	private readonly Dictionary<string, HashSet<string>> _excludedPropertiesByConfiguredType;
	private readonly HashSet<string> _globalPreserveSourceProperties;
	private readonly Dictionary<string, HashSet<string>> _preserveSourcePropertiesByConfiguredType;
	/// <summary>
	/// Holds only the configured excluded type names that ResolveType could turn into a Type. Names
	/// that did not resolve are still matched by string in IsExcludedContentType through the raw
	/// options list.
	/// </summary>
	private readonly List<Type> _excludedContentTypes;

	/// <summary>
	/// When set, the recursive copy and HasMeaningfulTranslatedValues look at every property
	/// instead of only language-specific, non-metadata ones.
	/// </summary>
	public bool IsUnitTests { get; set; }

	public LanguageBranchManager(
		 IOptions<UrlSegmentOptions> urlSegmentOptions,
		 IContentRepository contentRepository,
		 IContentVersionRepository contentVersionRepository,
		 IContentLanguageSettingsHandler langSettingHandler,
		 ILanguageBranchRepository languageRepository,
		 ContentLanguageSettingRepository contentLanguageSettingRepository,
		 IPropertyDefinitionRepository propertyDefinitionRepository,
		 IPropertyDataFactory propertyDataFactory,
		 IPropertyBlockBuilder propertyBlockBuilder,
		 IMachineTranslatorManager machineTranslatorManager,
		 IBlockPropertyFactory blockPropertyFactory,
		 IContentTypeRepository contentTypeRepository,
		 ILanguageManagerConfig config,
		 IOptions<LanguageManagerOverrideOptions> overrideOptions,
		 IUrlSegmentGenerator urlSegmentGenerator,
		 ILogger<LanguageBranchManager> logger
	)
	{
		_urlSegmentOptions = urlSegmentOptions;
		_contentRepository = contentRepository;
		_contentVersionRepository = contentVersionRepository;
		_langSettingHandler = langSettingHandler;
		_languageRepository = languageRepository;
		_contentLanguageSettingRepository = contentLanguageSettingRepository;
		_propertyDefinitionRepository = propertyDefinitionRepository;
		_propertyDataFactory = propertyDataFactory;
		_propertyBlockBuilder = propertyBlockBuilder;
		_machineTranslatorManager = machineTranslatorManager;
		_blockPropertyFactory = blockPropertyFactory;
		_contentTypeRepository = contentTypeRepository;
		_config = config;
		_overrideOptions = overrideOptions;
		_urlSegmentGenerator = urlSegmentGenerator;
		_logger = logger;
		// The lookup tables are fixed after construction. The ForceRetranslation,
		// SkipExistingTranslations, UrlSegments and ApplyToDerivedContentTypes settings, by
		// contrast, are read from _overrideOptions.Value each time they are used.
		_globalExcludedProperties = BuildGlobalExcludedProperties(overrideOptions.Value);
		_excludedPropertiesByConfiguredType = BuildTypeScopedExcludedProperties(overrideOptions.Value);
		_globalPreserveSourceProperties = BuildGlobalPreserveSourceProperties(overrideOptions.Value);
		_preserveSourcePropertiesByConfiguredType = BuildTypeScopedPreserveSourceProperties(overrideOptions.Value);
		_excludedContentTypes = BuildExcludedContentTypes(overrideOptions.Value);
	}

	/// <summary>
	/// The language ID is trimmed before use. If the delete is cancelled, the method returns false.
	/// Any other exception from the repository reaches the caller.
	/// </summary>
	public bool DeleteLanguageBranch(ContentReference contentLink, string languageID)
	{
		languageID = languageID.Trim();
		try
		{
			_contentRepository.DeleteLanguageBranch(contentLink, languageID, AccessLevel.Delete);
		}
		catch (EPiServerCancelException)
		{
			_logger.LogWarning("Cannot delete the content: {ContentLink} - language: {LanguageId} because the action is canceled.", contentLink, languageID);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Returns the new active state of the language. Every existing setting is cloned to a writable
	/// copy, its DefinedOnContent is pointed at this content, and all of them are saved again, so
	/// inherited settings become settings stored on this content.
	/// </summary>
	public bool ToggleLanguageBranchActivation(ContentReference contentLink, string languageID)
	{
		languageID = languageID.Trim();
		var settings = _langSettingHandler.Get(contentLink).ToList();
		// If there's no setting for the content, initially we just have the one for master language and it is always enabled
		var writableSettings = settings.Count == 0 ? new List<ContentLanguageSetting>() : settings.Select(item =>
		{
			var writableClone = item.CreateWritableClone();
			writableClone.DefinedOnContent = contentLink;
			return writableClone;
		}).ToList();

		var languageSetting = writableSettings.SingleOrDefault(x => string.Equals(x.LanguageBranch, languageID, StringComparison.OrdinalIgnoreCase));
		if (languageSetting is not null)
		{
			languageSetting.IsActive = !languageSetting.IsActive;
		}
		else
		{
			// A new setting is inactive when no settings existed at all, and active when other
			// settings existed. Example: with no settings, toggling "sv" saves "sv" as inactive
			// and returns false. With a stored "en" setting, it saves "sv" as active and returns
			// true.
			languageSetting = new ContentLanguageSetting(contentLink, languageID) { IsActive = writableSettings.Any() };
			writableSettings.Add(languageSetting);
		}

		foreach (var setting in writableSettings)
		{
			_contentLanguageSettingRepository.Save(setting);
		}
		return languageSetting.IsActive;
	}

	/// <summary>
	/// Returns false, with a null link, when the access check fails or the language is not allowed
	/// for creation. Otherwise it always returns true and gives back the saved link through the out
	/// parameter.
	/// </summary>
	public bool CreateLanguageBranch(ContentReference contentReference, string languageID, out ContentReference createdContentLink)
	{
		createdContentLink = null;

		if (!CheckAccessRightOnLanguageBranch(contentReference, languageID) || !_langSettingHandler.IsLanguageAllowedForCreation(contentReference, languageID))
		{
			_logger.LogDebug("User doesn't have access right to ContentReference {ContentReference} and language {LanguageId}", contentReference, languageID);
			return false;
		}

		languageID = languageID.Trim();
		// A blank language ID falls back to the preferred culture of the current request.
		var contentData = _contentRepository.CreateLanguageBranch<IContent>(contentReference, new LanguageSelector(
			 !string.IsNullOrWhiteSpace(languageID) ? languageID : ContentLanguage.PreferredCulture.Name));
		var original = _contentRepository.Get<IContentData>(contentReference.ToReferenceWithoutVersion(), LanguageSelector.MasterLanguage());
		// The new branch takes its Name from the master-language version, not from the version
		// passed in.
		contentData.Name = ((IContent)original).Name;
		MarkNonLanguageSpecificPropertiesAsLanguageSpecific(contentData);
		// The branch is saved without validation, with DelayedPublish and without becoming the
		// common draft. Creating it requires Create access.
		createdContentLink = _contentRepository.Save(contentData, SaveAction.Save | SaveAction.SkipValidation | SaveAction.DelayedPublish | SaveAction.SkipSetCommonDraft, AccessLevel.Create);
		return true;
	}

	/// <summary>
	/// Returns null when the content cannot be found. Returns an empty sequence when the content is
	/// not localizable or has no parent link. Otherwise it returns one LanguageInfo per enabled
	/// language branch.
	/// </summary>
	public IEnumerable<LanguageInfo> GetSystemEnabledLanguages(ContentReference contentReference)
	{
		IContent contentDataRegardlessLanguage;
		try
		{
			_logger.LogDebug("Get content of ContentReference {ContentReference}", contentReference);
			contentDataRegardlessLanguage = _contentRepository.Get<IContent>(contentReference);
		}
		catch (ContentNotFoundException e)
		{
			_logger.LogError(e, "Failed to get system enabled languages");
			return null;
		}

		if (contentDataRegardlessLanguage is not ILocalizable localizable)
		{
			return [];
		}

		if (contentDataRegardlessLanguage.ParentLink == null)
		{
			return [];
		}

		// The Select is lazy. Content, versions and access rights are queried when the caller
		// enumerates the result, and again on every further enumeration.
		return _languageRepository.ListEnabled().Select(lb =>
		{
			// If no version exists in this language, the values are taken from the content that
			// was loaded without a language.
			var content = _contentRepository.Get<IContent>(contentReference.ToReferenceWithoutVersion(), lb.Culture) ?? contentDataRegardlessLanguage;
			var versioned = content as IVersionable;
			var relatedContentVersions = _contentVersionRepository.List(content.ContentLink, lb.LanguageID);
			var publishedVersion = relatedContentVersions
				 .Where(v => v.Status == VersionStatus.Published)
				 .OrderBy(v => v.Saved)
				 .FirstOrDefault();
			var lastSavedVersion = relatedContentVersions
				 .OrderByDescending(v => v.Saved)
				 .FirstOrDefault();
			var isPublished = IsPublished(content, lb);
			// VersionStatus reports Published when IsPublished confirms it. Otherwise it uses the
			// content's own status, or 0 when the content is not versionable.
			var versionStatus = isPublished ? (int)VersionStatus.Published : ((int?)versioned?.Status) ?? 0;

			return new LanguageInfo
			{
				Name = lb.Name,
				SystemIconPath = lb.ResolvedIconPath,
				LanguageID = lb.LanguageID,
				TwoLetterISOLanguageName = lb.Culture.TwoLetterISOLanguageName,
				IsMaster = localizable.MasterLanguage == lb.Culture,
				IsCreated = localizable.ExistingLanguages.Contains(lb.Culture),
				IsActive = _langSettingHandler.IsLanguageAllowedForCreation(contentReference, lb.LanguageID),
				IsCurrent = localizable.Language == lb.Culture,
				IsPublished = isPublished,
				LinkFragment = BuildLinkFragment(contentReference, lb.Culture.ToString()),
				PublishedDateTime = publishedVersion?.Saved,
				SavedDateTime = lastSavedVersion?.Saved,
				VersionStatus = versionStatus,
				CanActivate = content.QueryDistinctAccess(AccessLevel.Administer) && content.QueryDistinctAccess(AccessLevel.Edit),
				CanEdit = content.QueryDistinctAccess(AccessLevel.Edit) && lb.QueryEditAccessRights(PrincipalInfo.CurrentPrincipal),
				CanCreate = content.QueryDistinctAccess(AccessLevel.Create) && lb.QueryEditAccessRights(PrincipalInfo.CurrentPrincipal),
				CanDelete = content.QueryDistinctAccess(AccessLevel.Delete) && lb.QueryEditAccessRights(PrincipalInfo.CurrentPrincipal)
			};
		});
	}

	/// <summary>
	/// Runs ExecuteCopy as a plain copy. The translation flag is false, so the skip-existing check
	/// and the per-property exclusion and preserve rules are not applied. forceRetranslation is
	/// true.
	/// </summary>
	public Task<TranslationAsyncResult> CopyDataFromMasterBranch(
		ContentReference contentReference,
		string fromLanguageID,
		string toLanguageID,
		Func<object, Task<object>> transformOnCopyingValue,
		bool autoPublish = false)
	{
		return ExecuteCopy(contentReference, fromLanguageID, toLanguageID, transformOnCopyingValue, autoPublish, false, true);
	}

	/// <summary>
	/// Builds a translate delegate and runs ExecuteCopy as a translation. If the source's content
	/// type is excluded, the delegate stays null, so values and Name are copied without
	/// translation. ForceRetranslation comes from the options.
	/// </summary>
	public async Task<TranslationAsyncResult> TranslateAndCopyDataFromMasterBranch(
		ContentReference contentReference,
		string fromLanguageID,
		string fromTwoLetterLanguageName,
		string toLanguageID,
		string toTwoLetterLanguageName,
		bool autoPublish = false)
	{
		fromLanguageID = fromLanguageID.Trim();
		toLanguageID = toLanguageID.Trim();
		var sourceContent = GetPublishedOrCommonDraftVersion(contentReference, fromLanguageID);
		var sourceContentType = sourceContent?.GetOriginalType() ?? sourceContent?.GetType();
		var excludedFromTranslation = sourceContentType is not null && IsExcludedContentType(sourceContentType);
		var forceRetranslation = _overrideOptions.Value.Translation.ForceRetranslation;

		Func<object, Task<object>> transformOnCopyingValue = null;
		if (!excludedFromTranslation)
		{
			// PropertyData goes to TranslatePropertyValue, which decides by property type. Any
			// other value, such as a LinkItem's text or a list item, goes to TranslateString,
			// which decides by runtime type.
			transformOnCopyingValue = async obj =>
			{
				if (obj is PropertyData propertyData)
				{
					return await TranslatePropertyValue(propertyData, fromLanguageID, toLanguageID);
				}

				return await TranslateString(obj, obj.GetType(), fromLanguageID, toLanguageID);
			};
		}

		return await ExecuteCopy(contentReference, fromLanguageID, toLanguageID, transformOnCopyingValue, autoPublish, true, forceRetranslation);
	}

	/// <summary>
	/// Anything that is not a string collection is returned unchanged. All strings are sent to the
	/// translator at the same time, and the results are collected in input order into a new array.
	/// </summary>
	public async Task<object> TranslateStringList(object inputStringList, IMachineTranslatorProvider translator, string fromLanguageID, string toLanguageID)
	{
		var strings = inputStringList as ICollection<string>;

		if (strings == null)
		{
			return inputStringList;
		}

		List<string> result = new();
		var tasks = new List<Task<TranslateTextResult>>();
		foreach (var inputText in strings)
		{
			tasks.Add(Translate(inputText, fromLanguageID, toLanguageID, translator: translator));
		}

		try
		{
			await Task.WhenAll(tasks);
			foreach (var task in tasks)
			{
#pragma warning disable S6602 // "Find" method should be used instead of the "FirstOrDefault" extension
#pragma warning disable S3267 // Loops should be simplified with "LINQ" expressions
				// Each result is trimmed, and every "$" followed by optional whitespace and
				// another "$" is removed.
				result.Add(Regex.Replace((await task).Text.Trim(), @"(\$\s*\$)", "", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
#pragma warning restore S3267 // Loops should be simplified with "LINQ" expressions
#pragma warning restore S6602 // "Find" method should be used instead of the "FirstOrDefault" extension
			}
		}
		catch (Exception ex)
		{
			// If any translation fails, the error is logged and rethrown, so no partial array
			// replaces the input strings.
			_logger.LogError(ex, "Translate string list task failed.");
			throw;
		}

		return result.ToArray();
	}

	/// <summary>
	/// A published version is preferred over the common draft. The chosen version's link is then
	/// loaded as full content. Returns null when the language has neither.
	/// </summary>
	public IContent GetPublishedOrCommonDraftVersion(ContentReference contentReference, string languageID)
	{
		var publishedVersion = _contentVersionRepository.LoadPublished(contentReference, languageID);
		var commonDraft = _contentVersionRepository.LoadCommonDraft(contentReference, languageID);

		var selectedVersion = publishedVersion ?? commonDraft;
		return selectedVersion is not null ? _contentRepository.Get<IContent>(selectedVersion.ContentLink) : null;
	}

	/// <summary>
	/// Always returns true. When the content has no language branches, both outputs are empty
	/// strings.
	/// </summary>
	public bool GetMasterLanguageName(ContentReference contentReference, out string languageID, out string twoLetterLanguageName)
	{
		// The first returned branch is read only for its MasterLanguage, which every branch of the
		// same content reports.
		var first = _contentRepository.GetLanguageBranches<IContentData>(contentReference).FirstOrDefault();
		languageID = twoLetterLanguageName = string.Empty;
		if (first != null)
		{
			languageID = ((ILocalizable)first).MasterLanguage.Name;
			twoLetterLanguageName = ((ILocalizable)first).MasterLanguage.TwoLetterISOLanguageName;
		}

		return true;
	}

	/// <summary>
	/// Copies the source's properties into the target property by property, recursing into nested
	/// blocks, block lists and inline blocks in content areas. ownerType is the runtime type of the
	/// node being processed and is used for exclusion and preserve lookups. translateThisNode
	/// decides whether the transform is applied at this level and below. A child whose type is
	/// excluded stops translation for its whole subtree, but its values are still copied.
	/// </summary>
	private async Task CopyDataForNestedContentRecursive(
	 IContentData sourceContentData,
	 IContentData targetContentData,
	 Func<object, Task<object>> transformOnCopyingValue,
	 string providerName,
	 Type ownerType,
	 bool isTranslationOperation,
	 bool translateThisNode)
	{
		var ownerTypeName = ownerType?.Name ?? "Unknown";
		_logger.LogDebug("CopyDataForNestedContentRecursive starting for type {OwnerType}, translateThisNode={TranslateThisNode}", ownerTypeName, translateThisNode);
		var propertiesToProcess = IsUnitTests
			? targetContentData.Property.ToList() // To be able to mock interface properties in order to get 100% code coverage
			: targetContentData.Property.Where(pd => pd.IsLanguageSpecific && !pd.IsMetaData).ToList();

		foreach (var destProp in propertiesToProcess)
		{
			var sourceProperty = sourceContentData.Property[destProp.Name];
			if (sourceProperty == null)
			{
				continue;
			}

			// Excluded properties are left exactly as they are on the target, only in translation
			// runs.
			if (isTranslationOperation && IsPropertyExcluded(ownerType, providerName, destProp.Name))
			{
				continue;
			}

			var sourceValue = sourceProperty.Value;
			// Preserved properties, configured or marked with IgnoreTranslationAttribute, get the
			// source value without translation.
			if (isTranslationOperation && IsPropertyPreserveSource(ownerType, providerName, destProp.Name))
			{
				destProp.Value = CloneIfReadOnly(sourceValue);
				continue;
			}

			// Dates, URLs, GUIDs, selectors and similar types are always copied verbatim, whatever
			// the translate flag is.
			if (IsNotTranslatable(destProp))
			{
				destProp.Value = CloneIfReadOnly(sourceValue);
				continue;
			}

			// Passing null down to nested calls switches off translation while copying still
			// happens.
			var effectiveTransform = translateThisNode ? transformOnCopyingValue : null;

			// A nested block property is changed in place on the target. Rules are looked up with
			// the block's own type, not the owner's type.
			if (destProp.Value is IContentData targetNestedData
				 && sourceValue is IContentData sourceNestedData)
			{
				var nestedType = sourceNestedData.GetOriginalType();
				var nestedTranslateNode = translateThisNode && !IsExcludedContentType(nestedType);
				await CopyDataForNestedContentRecursive(sourceNestedData, targetNestedData, effectiveTransform, providerName, nestedType, isTranslationOperation, nestedTranslateNode);
				continue;
			}

			// A list-type property is rebuilt into a new List of the item's value type, with
			// Nullable unwrapped. Example: an int? item type gives List<int>. A null source leaves
			// the target as an empty list.
			if (destProp is PropertyCollection) // Block type
			{
				var propertyDefinition = _propertyDefinitionRepository.Load(destProp.PropertyDefinitionID);

				var itemProperty = _propertyDataFactory.CreateItemProperty(propertyDefinition);
				var itemType = Nullable.GetUnderlyingType(itemProperty.PropertyValueType) ??
				               itemProperty.PropertyValueType;
				var newItemValue = Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType)) as IList;

				if (sourceValue != null)
				{
					if (itemProperty is IPropertyBlock blockProperty &&
					    sourceValue is IReadOnlyCollection<IContentData> collection)
					{
						foreach (var sourceNestedItem in collection)
						{
							_propertyBlockBuilder.AddItemProperties(blockProperty, propertyDefinition);
							var nestedType = sourceNestedItem.GetOriginalType();
							var nestedTranslateNode = translateThisNode && !IsExcludedContentType(nestedType);
							await CopyDataForNestedContentRecursive(sourceNestedItem, blockProperty, effectiveTransform, providerName, nestedType, isTranslationOperation, nestedTranslateNode);
							newItemValue.Add(blockProperty.Block);
						}
					}
					else if (sourceValue is IEnumerable values)
					{
						// Each plain list item is cloned if it is read-only. A LinkItem has its
						// Text and Title translated. Every non-null item is then passed to the
						// transform, which returns non-string values unchanged.
						foreach (var item in values)
						{
							var value = CloneIfReadOnly(item);
							if (value is LinkItem linkItem)
							{
								await TranslateLinkItem(linkItem, effectiveTransform);
							}
							if (effectiveTransform != null && value != null)
							{
								value = await effectiveTransform(value);
							}
							newItemValue.Add(value);
						}
					}
				}

				destProp.Value = newItemValue;
				continue;
			}

			// The source value is assigned first, so the target always holds a writable copy even
			// when no transform runs. A null source stops here and leaves the target null.
			destProp.Value = CloneIfReadOnly(sourceValue);

			if (destProp.Value == null)
			{
				continue;
			}

			if (effectiveTransform != null)
			{
				if (destProp.Value is LinkItem linkItem)
				{
					// Link items are cloned before translation so the source's LinkItem objects
					// are never changed.
					var clone = (linkItem as IReadOnly)?.CreateWritableClone() as LinkItem ?? linkItem.Clone() as LinkItem;
					await TranslateLinkItem(clone, effectiveTransform);
					destProp.Value = clone;
				}
				else if (destProp.Value is LinkItemCollection linkItemCollection)
				{
					var clonedCollection = new LinkItemCollection();
					foreach (var sourceItem in linkItemCollection)
					{
						var clone = (sourceItem as IReadOnly)?.CreateWritableClone() as LinkItem ?? sourceItem.Clone() as LinkItem;
						await TranslateLinkItem(clone, effectiveTransform);
						clonedCollection.Add(clone);
					}
					destProp.Value = clonedCollection;
				}
				else
				{
					// Other values pass the PropertyData itself to the transform, so
					// TranslatePropertyValue can decide by property type. Assignment goes through
					// TryToAssignStringToProperty to handle length limits.
					TryToAssignStringToProperty(await effectiveTransform(destProp), destProp);
				}
			}

			// Runs after the plain assignment above, so destContentArea is a writable clone whose
			// items match the source's items by position.
			if (sourceValue is ContentArea sourceContentArea &&
				 sourceContentArea.Count > 0 &&
				 destProp.Value is ContentArea destContentArea)
			{
				// index tracks the matching item in the target area. It must be advanced on every
				// branch, including the skip path below, or later inline blocks would be written
				// into the wrong item.
				var index = 0;
				foreach (var sourceItem in sourceContentArea.Items)
				{
					if (sourceItem.InlineBlock != null)
					{
						var contentType = _contentTypeRepository.Load(sourceItem.InlineBlock.ContentTypeID);

						if (contentType == null)
						{
							// A missing content type stops the whole copy with an exception rather
							// than leaving the inline block partly copied.
							throw new InvalidOperationException($"Can not find content type with id `{sourceItem.InlineBlock.ContentTypeID}`");
						}

						var inlineBlockInstance = _blockPropertyFactory.Create(contentType.GUID);

						// The inline block's display name in the render settings is translated
						// only in translation runs, and only when Name is not preserved for that
						// block's type.
						if (sourceItem.RenderSettings.ContainsKey("data-inlineblockname") &&
						 effectiveTransform != null &&
						 !IsPropertyPreserveSource(sourceItem.InlineBlock.GetOriginalType(), providerName, nameof(PageData.Name)))
						{
							destContentArea.Items[index].RenderSettings["data-inlineblockname"] = await effectiveTransform(sourceItem.RenderSettings["data-inlineblockname"]) as string;
						}

						// The fresh instance's properties are marked language-specific so the
						// recursive call, which filters on that flag, copies all of them.
						foreach (var inlineProp in inlineBlockInstance.Property)
						{
							inlineProp.IsLanguageSpecific = true;
						}
						var nestedType = sourceItem.InlineBlock.GetOriginalType();
						var nestedTranslateNode = translateThisNode && !IsExcludedContentType(nestedType);
						await CopyDataForNestedContentRecursive(sourceItem.InlineBlock, inlineBlockInstance, effectiveTransform, providerName, nestedType, isTranslationOperation, nestedTranslateNode);

						// The target item's inline block is replaced with the newly built
						// instance, which holds the copied or translated values.
						destContentArea.Items[index].InlineBlock = inlineBlockInstance;
					}
					else if (sourceItem.ContentLink is not null)
					{
						var referencedBlock = _contentRepository.Get<IContentData>(sourceItem.ContentLink);
						// Shared blocks are referenced, not copied. Their reference stays as it
						// was. An excluded type is only logged before moving to the next item.
						if (referencedBlock?.GetOriginalType() is { } referencedType && IsExcludedContentType(referencedType))
						{
							_logger.LogDebug("Skipping excluded shared block: {Type}", referencedType.Name);
							index++;
							continue;
						}
					}

					index++;
				}
			}
		}
	}

	/// <summary>
	/// Does nothing without a transform or an item. Only a non-empty Text and Title are sent for
	/// translation, and the item is changed in place.
	/// </summary>
	private async Task TranslateLinkItem(LinkItem item, Func<object, Task<object>> transformOnCopyingValue)
	{
		if (transformOnCopyingValue == null || item == null)
		{
			return;
		}

		if (!string.IsNullOrEmpty(item.Text))
		{
			item.Text = await transformOnCopyingValue(item.Text) as string;
		}

		if (!string.IsNullOrEmpty(item.Title))
		{
			item.Title = await transformOnCopyingValue(item.Title) as string;
		}
	}

	/// <summary>
	/// Null properties and null values are returned as they are. The method walks up the property's
	/// class hierarchy to find PropertyList&lt;T&gt;. Example: a class derived from
	/// PropertyList&lt;MyItem&gt; is found through its base type.
	/// </summary>
	private async Task<object> TranslatePropertyValue(PropertyData propertyData, string fromLanguageID, string toLanguageID)
	{
		if (propertyData == null || propertyData.Value == null)
		{
			return propertyData?.Value;
		}

		for (var propertyType = propertyData.GetType(); propertyType is not null; propertyType = propertyType.BaseType)
		{
			if (propertyType.IsGenericType
				 && propertyType.GetGenericTypeDefinition().FullName == "EPiServer.Core.PropertyList`1"
				 && propertyData.Value is IEnumerable items)
			{
				var itemType = propertyType.GetGenericArguments()[0];
				// Lists of strings or value types break out to the type check below, which returns
				// them unchanged unless the property's data type is Json, String or LongString.
				if (itemType.IsClass && itemType != typeof(string))
				{
					return await TranslateObjectList(items, itemType, fromLanguageID, toLanguageID);
				}
				break;
			}
		}

		// Text-like properties are translated according to their value type, string or
		// XhtmlString. Every other value is returned untouched.
		if (propertyData.Type is PropertyDataType.Json or PropertyDataType.String or PropertyDataType.LongString)
		{
			return await TranslateString(propertyData.Value, propertyData.PropertyValueType, fromLanguageID, toLanguageID);
		}

		return propertyData.Value;
	}

	/// <summary>
	/// Returns the original sequence when the item type has no translatable text properties.
	/// Otherwise it returns a new List&lt;itemType&gt; of shallow copies with the same count and
	/// order. Null items are kept as null.
	/// </summary>
	private async Task<object> TranslateObjectList(IEnumerable items, Type itemType, string fromLanguageID, string toLanguageID)
	{
		// A translatable property is public, readable and writable, not indexed, not marked
		// IgnoreTranslation, and of type string or XhtmlString.
		var textProperties = itemType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
			.Where(property => property.GetMethod?.IsPublic == true
				&& property.SetMethod?.IsPublic == true
				&& property.GetIndexParameters().Length == 0
				&& !Attribute.IsDefined(property, typeof(IgnoreTranslationAttribute))
				&& (property.PropertyType == typeof(string) || property.PropertyType == typeof(XhtmlString)))
			.ToArray();

		if (textProperties.Length == 0)
		{
			return items;
		}

		var translatedItems = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
		foreach (var item in items)
		{
			if (item is null)
			{
				translatedItems.Add(null);
				continue;
			}

			var translatedItem = MemberwiseCloneMethod.Invoke(item, null)!;
			foreach (var property in textProperties)
			{
				var value = property.GetValue(item);
				var text = value is XhtmlString xhtml ? xhtml.ToEditString() : value as string;
				// Empty or whitespace-only text is not sent to the translator. The clone keeps the
				// source value for that property.
				if (string.IsNullOrWhiteSpace(text))
				{
					continue;
				}
				property.SetValue(translatedItem, await TranslateString(value, property.PropertyType, fromLanguageID, toLanguageID));
			}

			translatedItems.Add(translatedItem);
		}

		return translatedItems;
	}
	/// <summary>
	/// When no translator is given, the provider is resolved from the active provider settings on
	/// every call.
	/// </summary>
	private async Task<TranslateTextResult> Translate(string inputText, string fromLanguageID, string toLanguageID, IMachineTranslatorProvider translator = null)
	{
		var provider = translator ?? _machineTranslatorManager.GetProvider(_config.ActiveTranslatorProvider.ProviderTypeName, _config.TranslatorProviderConfig);
		return await provider.TranslateAsync(inputText, fromLanguageID, toLanguageID);
	}

	/// <summary>
	/// Dispatches on the declared type. A string is translated directly. XhtmlString is translated
	/// through its edit markup and wrapped again. String arrays and IList&lt;string&gt; go to
	/// TranslateStringList with the default provider. Anything else is returned as it is.
	/// </summary>
	private async Task<object> TranslateString(object value, Type type, string fromLanguageID, string toLanguageID)
	{
		if (type == typeof(string))
		{
			return (await Translate(value as string, fromLanguageID, toLanguageID)).Text;
		}
		else if (type == typeof(XhtmlString))
		{
			var editString = ((XhtmlString)value).ToEditString();
			return new XhtmlString((await Translate(editString, fromLanguageID, toLanguageID)).Text);
		}
		else if (type == typeof(IList<string>) || type == typeof(string[]))
		{
			return await TranslateStringList(value, null, fromLanguageID, toLanguageID);
		}
		else
		{
			return value;
		}
	}

	/// <summary>
	/// Decides the target's PageURLSegment in translation runs. It only ever changes the target
	/// when both sides have the property. It runs after Name has been set, because FromName reads
	/// the target's already translated Name.
	/// </summary>
	private async Task ApplyUrlSegmentBehavior(
		IContent sourceContent,
		IContent targetContent,
		string fromLanguageID,
		string toLanguageID,
		Func<object, Task<object>> transformOnCopyingValue,
		bool targetAlreadyExists,
		Type ownerType,
		string providerName)
	{
		if (sourceContent.Property["PageURLSegment"] == null || targetContent.Property["PageURLSegment"] == null)
		{
			return;
		}

		// An existing target keeps its segment unless ForceRetranslation is on.
		if (targetAlreadyExists && !_overrideOptions.Value.Translation.ForceRetranslation)
		{
			return;
		}

		if (IsPropertyExcluded(ownerType, providerName, "PageURLSegment"))
		{
			return;
		}

		var mode = ResolveUrlSegmentMode(toLanguageID);
		var sourceSegment = sourceContent.Property["PageURLSegment"].ToWebString();
		switch (mode)
		{
			case UrlSegmentTranslationMode.PreserveSource:
				targetContent.Property["PageURLSegment"].Value = sourceSegment;
				break;
			case UrlSegmentTranslationMode.FromName:
				// Uses the target's Name, then its PageName, then the source's Name, whichever is
				// first non-null.
				var translatedPageName = targetContent.Name ?? targetContent.Property["PageName"]?.ToWebString() ?? sourceContent.Name;
				targetContent.Property["PageURLSegment"].Value = BuildAsciiSlug(translatedPageName, translatedPageName);
				break;
			case UrlSegmentTranslationMode.Default:
				// Default mode leaves the segment alone when no translate delegate exists, for
				// example when the content type is excluded.
				if (transformOnCopyingValue is null)
				{
					return;
				}

				// Dashes become spaces so the translator sees words. Example: "about-us" is sent
				// as "about us", and the result is slugged again. An empty result falls back to
				// the target or source Name.
				var transformed = await transformOnCopyingValue(sourceSegment.Replace('-', ' ')) as string ?? string.Empty;
				targetContent.Property["PageURLSegment"].Value = BuildAsciiSlug(transformed, targetContent.Name ?? sourceContent.Name);
				break;
		}
	}

	/// <summary>
	/// An exact language ID entry wins over its two-letter language entry. Example: "en-GB" with no
	/// entry of its own but an "en" entry uses the "en" mode. If neither exists, DefaultMode
	/// applies.
	/// </summary>
	private UrlSegmentTranslationMode ResolveUrlSegmentMode(string languageId)
	{
		if (_overrideOptions.Value.UrlSegments.Languages.TryGetValue(languageId, out var mode))
		{
			return mode;
		}

		var languageTag = CultureInfo.GetCultureInfo(languageId).TwoLetterISOLanguageName;
		if (_overrideOptions.Value.UrlSegments.Languages.TryGetValue(languageTag, out mode))
		{
			return mode;
		}

		return _overrideOptions.Value.UrlSegments.DefaultMode;
	}

	/// <summary>
	/// Whitespace input falls back to fallbackName. After the generator runs, every character
	/// outside A–Z, a–z, 0–9, '_' and '-' becomes '-', and leading and trailing dashes are trimmed.
	/// Example: "a.b" gives "a-b".
	/// </summary>
	private string BuildAsciiSlug(string sourceSegment, string fallbackName)
	{
		var segment = string.IsNullOrWhiteSpace(sourceSegment) ? fallbackName : sourceSegment;
		var slug = _urlSegmentGenerator.Create(segment);
		return Regex.Replace(slug, "[^A-Za-z0-9_-]", "-", RegexOptions.Compiled).Trim('-');
	}

	private static string RemoveDiacritics(string text)
	{
		var normalized = text.Normalize(NormalizationForm.FormD);
		var builder = new StringBuilder(normalized.Length);
		foreach (var character in normalized)
		{
			if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
			{
				builder.Append(character);
			}
		}
		return builder.ToString().Normalize(NormalizationForm.FormC);
	}

	/// <summary>
	/// Returns true at the first non-excluded property holding a real value. Null, whitespace
	/// strings, whitespace XHTML and empty collections count as empty, so a branch with only such
	/// values is translated again.
	/// </summary>
	private bool HasMeaningfulTranslatedValues(IContent content, string providerName, Type ownerType)
	{
		var runtimeType = ownerType ?? content.GetOriginalType();
		var properties = content.Property.Where(p => p.IsLanguageSpecific && !p.IsMetaData).ToList();
		if (IsUnitTests)
		{
			properties = content.Property.ToList();
		}
		foreach (var property in properties)
		{
			if (IsPropertyExcluded(runtimeType, providerName, property.Name))
			{
				continue;
			}

			if (property.Value == null)
			{
				continue;
			}

			if (property.Value is string s && string.IsNullOrWhiteSpace(s))
			{
				continue;
			}

			if (property.Value is XhtmlString xhtml && string.IsNullOrWhiteSpace(xhtml.ToEditString()))
			{
				continue;
			}

			if (property.Value is IEnumerable enumerable && property.Value is not string)
			{
				var hasValue = false;
				foreach (var _ in enumerable)
				{
					hasValue = true;
					break;
				}

				if (!hasValue)
				{
					continue;
				}
			}

			return true;
		}

		return false;
	}

	/// <summary>
	/// Null types are never excluded. The method first checks resolved types, by assignability when
	/// ApplyToDerivedContentTypes is set and by exact match otherwise. It then compares raw
	/// configured names with the type's full and assembly-qualified names, which also catches names
	/// that could not be resolved at startup.
	/// </summary>
	private bool IsExcludedContentType(Type runtimeType)
	{
		if (runtimeType is null)
		{
			return false;
		}

		// Skip checking if no exclusions configured (performance optimization for high-volume scenarios)
		if (_excludedContentTypes.Count == 0 && _overrideOptions.Value.ExcludedContentTypes.Count == 0)
		{
			return false;
		}

		var applyToDerived = _overrideOptions.Value.ApplyToDerivedContentTypes;
		foreach (var excluded in _excludedContentTypes)
		{
			if (excluded is null)
			{
				continue;
			}

			if (applyToDerived)
			{
				if (excluded.IsAssignableFrom(runtimeType))
				{
					return true;
				}
			}
			else if (excluded == runtimeType)
			{
				return true;
			}
		}

		return _overrideOptions.Value.ExcludedContentTypes.Any(x =>
			 string.Equals(x, runtimeType.FullName, StringComparison.OrdinalIgnoreCase) ||
			 string.Equals(x, runtimeType.AssemblyQualifiedName, StringComparison.OrdinalIgnoreCase));
	}

	private bool IsPropertyExcluded(Type ownerType, string providerName, string propertyName)
	{
		return IsPropertyMatched(_globalExcludedProperties, _excludedPropertiesByConfiguredType, ownerType, providerName, propertyName);
	}

	/// <summary>
	/// A property is preserved when the owner type's public property of that name has
	/// IgnoreTranslationAttribute, or when the configured preserve sets match it.
	/// </summary>
	private bool IsPropertyPreserveSource(Type ownerType, string providerName, string propertyName)
	{
		var propertyInfo = ownerType?.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
		return
			 (propertyInfo is not null && Attribute.IsDefined(propertyInfo, typeof(IgnoreTranslationAttribute))) ||
		 IsPropertyMatched(_globalPreserveSourceProperties, _preserveSourcePropertiesByConfiguredType, ownerType, providerName, propertyName);
	}

	/// <summary>
	/// Global entries match the bare name or "provider.name", with a null provider giving ".name".
	/// Type-scoped keys are resolved on every call. A key that does not resolve matches by full or
	/// assembly-qualified name only. A key that resolves matches by assignability or exact type,
	/// depending on ApplyToDerivedContentTypes.
	/// </summary>
	private bool IsPropertyMatched(
	 HashSet<string> globalSet,
	 Dictionary<string, HashSet<string>> typeScopedSet,
	 Type ownerType,
	 string providerName,
	 string propertyName)
	{
		if (globalSet.Contains(propertyName) || globalSet.Contains(providerName + "." + propertyName))
		{
			return true;
		}

		if (ownerType is null)
		{
			return false;
		}

		foreach (var kvp in typeScopedSet)
		{
			var configuredType = ResolveType(kvp.Key);
			if (configuredType is null)
			{
				if (!string.Equals(ownerType.FullName, kvp.Key, StringComparison.OrdinalIgnoreCase) &&
				 !string.Equals(ownerType.AssemblyQualifiedName, kvp.Key, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
			}
			else
			{
				// Only apply type-specific rules if ApplyToDerivedContentTypes is true, otherwise require an exact type match
				if (_overrideOptions.Value.ApplyToDerivedContentTypes)
				{
					if (!configuredType.IsAssignableFrom(ownerType))
					{
						continue;
					}
				}
				else
				{
					if (configuredType != ownerType)
					{
						continue;
					}
				}
			}

			// The first matching type key that lists the property ends the search. Other keys are
			// not checked further.
			if (kvp.Value.Contains(propertyName) || kvp.Value.Contains(providerName + "." + propertyName))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Read-only values are replaced with writable clones so the target never shares a mutable
	/// instance with the source. Other values, including null, are passed through.
	/// </summary>
	private static object CloneIfReadOnly(object value)
	{
		return value is IReadOnly readOnly ? readOnly.CreateWritableClone() : value;
	}

	private static bool IsNotTranslatable(PropertyData destProp)
	{
		return destProp switch
		{
			PropertyDropDownList
				or PropertyUrl
				or PropertyDate
				or PropertyGuid
				or PropertyAppSettings
				or PropertyAppSettingsMultiple
				or PropertyCheckBoxList
				or PropertyLanguage
				or PropertyTimeSpan
				or PropertyBlob
				or PropertySelector => true,
			_ => false
		};
	}

	/// <summary>
	/// Turns every non-metadata property language-specific. This is what makes shared values part
	/// of the new branch and visible to the recursive copy, which only processes language-specific
	/// properties.
	/// </summary>
	private static void MarkNonLanguageSpecificPropertiesAsLanguageSpecific(IContent content)
	{
		foreach (var contentProperty in content.Property)
		{
			if (contentProperty.IsLanguageSpecific is false && contentProperty.IsMetaData is false)
			{
				contentProperty.IsLanguageSpecific = true;
			}
		}
	}

	/// <summary>
	/// Assignment can throw for values that do not fit the property. When a string is rejected with
	/// a message containing "exceeded", it is cut to its first 255 characters. Every other failure
	/// is rethrown.
	/// </summary>
	private void TryToAssignStringToProperty(object obj, PropertyData prop)
	{
		try
		{
			// Cannot just assign translatedVal - for example when source info contains text with length 600 and dest property has limit to 255 size.
			prop.Value = obj;
		}
		catch (EPiServerException e)
		{
			_logger.LogDebug(e, "Failed to assign string to property");
			// A property may have the length limit = 255. And if the translated string exceeds this size - the exception below is thrown.
			if (obj is string value && e.Message.Contains("exceeded", StringComparison.OrdinalIgnoreCase))
			{
				prop.Value = value.Substring(0, 255);
			}
			else
			{
				throw;
			}
		}
	}

	/// <summary>
	/// Content that is not versionable counts as published. Versionable content must have Published
	/// status and also a Published entry in the language's version list.
	/// </summary>
	private bool IsPublished(IContent content, LanguageBranch languageBranch)
	{
		if (content is not IVersionable versionable)
		{
			return true;
		}

		if (versionable.Status != VersionStatus.Published)
		{
			return false;
		}

		// Need to check the publish status from versions as for example PublicationState property of ITrackable doesn't get updated for items having future publish date.
		var versions = _contentVersionRepository.List(content.ContentLink, languageBranch.LanguageID);
		return versions.FirstOrDefault(v => v.Status == VersionStatus.Published) is not null;
	}

	private string BuildLinkFragment(
		ContentReference contentReference,
		string culture)
	{
		return $"?language={culture}#context=epi.cms.contentdata:///{contentReference.ToReferenceWithoutVersion()}";
	}

	/// <summary>
	/// Returns false when the content has no localizable branches. The first branch is treated as
	/// the master-language content for access checks. In every case the current user also needs
	/// edit rights on the target language branch.
	/// </summary>
	private bool CheckAccessRightOnLanguageBranch(ContentReference contentReference, string languageID)
	{
		var languageBranches = _contentRepository.GetLanguageBranches<IContentData>(contentReference).OfType<ILocalizable>();
		if (!languageBranches.Any())
		{
			return false;
		}

		var contentInMasterLanguage = languageBranches.FirstOrDefault() as IContent;
		var languageBranch = _languageRepository.Load(languageID);
		// If the target language already exists, which is judged by an exact, case-sensitive name
		// match, Edit access is required. Otherwise Create access is required.
		if (languageBranches.FirstOrDefault(l => l.Language.Name == languageID) is IContent)
		{
			if (!contentInMasterLanguage.QueryDistinctAccess(AccessLevel.Edit) || !languageBranch.QueryEditAccessRights(PrincipalInfo.CurrentPrincipal))
			{
				return false;
			}
		}
		else if (!contentInMasterLanguage.QueryDistinctAccess(AccessLevel.Create) || !languageBranch.QueryEditAccessRights(PrincipalInfo.CurrentPrincipal))
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Always seeded with "CatalogContent.SeoUri", so that property of the CatalogContent provider
	/// is never translated. Configured entries are trimmed and blank ones dropped.
	/// </summary>
	private static HashSet<string> BuildGlobalExcludedProperties(LanguageManagerOverrideOptions options)
	{
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"CatalogContent.SeoUri"
		};

		foreach (var property in options.ExcludedProperties.Global.Where(x => !string.IsNullOrWhiteSpace(x)))
		{
			set.Add(property.Trim());
		}

		return set;
	}

	private static HashSet<string> BuildGlobalPreserveSourceProperties(LanguageManagerOverrideOptions options)
	{
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var property in options.PreserveSourceProperties.Global.Where(x => !string.IsNullOrWhiteSpace(x)))
		{
			set.Add(property.Trim());
		}

		return set;
	}

	private static Dictionary<string, HashSet<string>> BuildTypeScopedExcludedProperties(LanguageManagerOverrideOptions options)
	{
		return BuildTypeScopedProperties(options.ExcludedProperties.ByContentType);
	}

	private static Dictionary<string, HashSet<string>> BuildTypeScopedPreserveSourceProperties(LanguageManagerOverrideOptions options)
	{
		return BuildTypeScopedProperties(options.PreserveSourceProperties.ByContentType);
	}

	/// <summary>
	/// Blank keys and null lists are skipped. Keys and names are trimmed and compared
	/// case-insensitively. Keys that collide after trimming or case folding keep the list of the
	/// last one. Example: "MyPage" and " mypage " end up as one key.
	/// </summary>
	private static Dictionary<string, HashSet<string>> BuildTypeScopedProperties(IDictionary<string, IList<string>> configuredProperties)
	{
		var dict = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

		foreach (var kvp in configuredProperties)
		{
			if (string.IsNullOrWhiteSpace(kvp.Key) || kvp.Value is null)
			{
				continue;
			}

			dict[kvp.Key.Trim()] = new HashSet<string>(
				 kvp.Value.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()),
				 StringComparer.OrdinalIgnoreCase);
		}

		return dict;
	}

	/// <summary>
	/// Skips only in translation runs without ForceRetranslation, when SkipExistingTranslations is
	/// on, a target version exists and that target already has meaningful values. Plain copies are
	/// never skipped.
	/// </summary>
	private bool ShouldSkipExistingTranslation(
	 bool isTranslationOperation,
	 bool forceRetranslation,
	 IContent existingTargetContent,
	 string providerName,
	 Type ownerType,
	 ContentReference contentReference,
	 string toLanguageID)
	{
		if (!isTranslationOperation || forceRetranslation)
		{
			if (isTranslationOperation && forceRetranslation)
			{
				_logger.LogDebug("SkipExistingTranslations bypassed by ForceRetranslation for content {ContentReference} ({TargetLanguage}).", contentReference, toLanguageID);
			}
			return false;
		}

		if (!_overrideOptions.Value.Translation.SkipExistingTranslations)
		{
			return false;
		}

		if (existingTargetContent is null)
		{
			return false;
		}

		if (!HasMeaningfulTranslatedValues(existingTargetContent, providerName, ownerType))
		{
			_logger.LogDebug(
				 "SkipExistingTranslations not applied because target has no meaningful translated values for content {ContentReference} ({TargetLanguage}).",
				 contentReference,
				 toLanguageID);
			return false;
		}

		_logger.LogDebug(
			 "Skipping translation because target language branch already exists for content {ContentReference} ({TargetLanguage}).",
			 contentReference,
			 toLanguageID);

		return true;
	}

	/// <summary>
	/// Unresolvable names are logged and left out of the list. IsExcludedContentType still matches
	/// them by string through the options.
	/// </summary>
	private List<Type> BuildExcludedContentTypes(LanguageManagerOverrideOptions options)
	{
		var list = new List<Type>();

		foreach (var configured in options.ExcludedContentTypes
			.Where(x => !string.IsNullOrWhiteSpace(x))
			.Select(x => x.Trim()))
		{
			var resolved = ResolveType(configured);
			if (resolved is null)
			{
				_logger.LogWarning(
					"LanguageManagerOverrides: Unable to resolve excluded content type '{ConfiguredTypeName}'. It will only be matched by exact runtime type name.",
					configured);
				continue;
			}

			list.Add(resolved);
		}

		return list;
	}

	/// <summary>
	/// Tries Type.GetType with case-insensitive lookup, then every assembly currently loaded in the
	/// app domain. Returns null when nothing matches, so types in assemblies loaded later are not
	/// found.
	/// </summary>
	private static Type ResolveType(string typeName)
	{
		if (string.IsNullOrWhiteSpace(typeName))
		{
			return null;
		}

		var exact = Type.GetType(typeName, throwOnError: false, ignoreCase: true);
		if (exact is not null)
		{
			return exact;
		}

		foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			var type = assembly.GetType(typeName, throwOnError: false, ignoreCase: true);
			if (type is not null)
			{
				return type;
			}
		}

		return null;
	}

	/// <summary>
	/// Returns Result false when access or the language setting forbids the target, or when saving
	/// fails. Returns Result true with the saved link on success. A missing source version throws
	/// ContentNotFoundException.
	/// </summary>
	private async Task<TranslationAsyncResult> ExecuteCopy(
			ContentReference contentReference,
			string fromLanguageID,
			string toLanguageID,
			Func<object, Task<object>> transformOnCopyingValue,
			bool autoPublish,
			bool isTranslationOperation,
			bool forceRetranslation)
	{
		fromLanguageID = fromLanguageID.Trim();
		toLanguageID = toLanguageID.Trim();
		var result = new TranslationAsyncResult();
		ContentReference contentReferenceCreated = null;

		if (!CheckAccessRightOnLanguageBranch(contentReference, toLanguageID) || !_langSettingHandler.IsLanguageAllowedForCreation(contentReference, toLanguageID))
		{
			_logger.LogDebug("User doesn't have access right to ContentReference {ContentReference} and language {LanguageId}", contentReference, toLanguageID);
			result.Result = false;
			return result;
		}

		var originalContent = GetPublishedOrCommonDraftVersion(contentReference, fromLanguageID);
		// The existing target is loaded before any branch is created. It decides skipping, whether
		// the branch must be created, and whether URL segment rules treat the target as existing.
		var existingTargetContent = GetPublishedOrCommonDraftVersion(contentReference, toLanguageID);
		if (originalContent == null)
		{
			throw new ContentNotFoundException(contentReference);
		}

		var ownerType = originalContent.GetOriginalType();
		if (ShouldSkipExistingTranslation(
			 isTranslationOperation,
			 forceRetranslation,
			 existingTargetContent,
			 contentReference.ProviderName,
			 ownerType,
			 contentReference,
			 toLanguageID))
		{
			// A skipped translation reports success and points to the existing target version.
			return new TranslationAsyncResult
			{
				Result = true,
				ContentLink = existingTargetContent.ContentLink
			};
		}

		// An excluded type with no target branch reports success with the source reference and
		// creates nothing. An excluded type that already has a target is still copied, without
		// translation.
		if (existingTargetContent is null && IsExcludedContentType(ownerType))
		{
			_logger.LogDebug("Skipping language branch creation for excluded content type: {Type}", ownerType.Name);
			return new TranslationAsyncResult
			{
				Result = true,
				ContentLink = contentReference
			};
		}

		if (existingTargetContent is null)
		{
			// The boolean result is not checked. The access and language checks it repeats already
			// passed above.
			CreateLanguageBranch(contentReference, toLanguageID, out contentReferenceCreated);
		}

		var destContent = _contentRepository.Get<IContent>(contentReference.ToReferenceWithoutVersion(), new LanguageSelector(toLanguageID));

		// The repository returns read-only content, so a writable clone is needed before any
		// property can be set.
		var clonedToLanguageBranch = (destContent as IReadOnly)?.CreateWritableClone() as IContent;

		if (clonedToLanguageBranch is null)
		{
			throw new InvalidOperationException($"Cannot create writable clone for content {contentReference}.");
		}

		// Check if Name/PageName properties should be preserved or excluded - if so, skip both the Name assignment AND transformation
		bool preserveName = IsPropertyPreserveSource(ownerType, contentReference.ProviderName, nameof(PageData.Name))
				 || IsPropertyPreserveSource(ownerType, contentReference.ProviderName, "PageName");
		bool excludeName = IsPropertyExcluded(ownerType, contentReference.ProviderName, nameof(PageData.Name))
				 || IsPropertyExcluded(ownerType, contentReference.ProviderName, "PageName");
		// Name follows the same exclusion and preserve rules as other properties, checked under
		// both "Name" and "PageName". A translation that returns a non-string keeps the source
		// name.
		if (isTranslationOperation && transformOnCopyingValue is not null && !excludeName && !preserveName)
		{
			clonedToLanguageBranch.Name = (await transformOnCopyingValue(originalContent.Name)) as string ?? originalContent.Name;
		}
		else if (!excludeName && !preserveName)
		{
			// When not translating, just copy the name as-is (don't translate)
			clonedToLanguageBranch.Name = originalContent.Name;
		}
		// When excludeName or preserveName is true, clonedToLanguageBranch.Name keeps its default value from CreateLanguageBranch

		if (isTranslationOperation)
		{
			await ApplyUrlSegmentBehavior(
				originalContent,
				clonedToLanguageBranch,
				fromLanguageID,
				toLanguageID,
				transformOnCopyingValue,
				existingTargetContent is not null,
				ownerType,
				contentReference.ProviderName);
		}

		// Translation at the top level is off for plain copies and for excluded owner types.
		// Copying still happens in both cases.
		await CopyDataForNestedContentRecursive(
			originalContent,
			clonedToLanguageBranch,
			transformOnCopyingValue,
			contentReference.ProviderName,
			ownerType,
			isTranslationOperation,
			isTranslationOperation && !IsExcludedContentType(ownerType));

		MarkNonLanguageSpecificPropertiesAsLanguageSpecific(clonedToLanguageBranch);
		var saveAction = SaveAction.Save | SaveAction.SkipValidation | SaveAction.DelayedPublish | SaveAction.SkipSetCommonDraft;
		// A target that is already published gets a new version. Otherwise the current version is
		// overwritten.
		saveAction |= (clonedToLanguageBranch as IVersionable)?.Status == VersionStatus.Published ? SaveAction.ForceNewVersion : SaveAction.ForceCurrentVersion;

		// Publishing is added only when autoPublish is requested, the content has a published
		// version, and the user has Publish access on the target.
		if (autoPublish && _contentVersionRepository.LoadPublished(contentReference) is not null && clonedToLanguageBranch.QueryDistinctAccess(AccessLevel.Publish))
		{
			saveAction |= SaveAction.Publish;
		}

		try
		{
			// Saved with NoAccess because access was checked at the start. The saved version is
			// then made the common draft, and any failure in either step turns into Result false.
			contentReferenceCreated = _contentRepository.Save(clonedToLanguageBranch, saveAction, AccessLevel.NoAccess);
			_contentVersionRepository.SetCommonDraft(contentReferenceCreated);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error when saving the content {ContentReference}: {ErrorMessage}", contentReference, ex.Message);
			result.Result = false;
			return result;
		}

		result.Result = true;
		result.ContentLink = contentReferenceCreated;
		return result;
	}
}
