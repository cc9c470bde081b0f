/*
 * Rewrites the ribbon XML that Outlook is about to load, using an optional replacement file named
 * after the ribbon id from the "RibbonXML.V3" shared folder. HandleRibbonBeforeLoad picks the ADX
 * tab that matches the ribbon and collects its control ids into a ButtonIdCollection. It then
 * rewrites each element kind in the replacement document, remapping ids through that collection
 * and wiring empty properties to fixed callback names. The result replaces the ribbon element of
 * the original markup, after which version-specific cleanups run. Split button defaults, custom
 * images and the resource flag are kept in fields and read later through PickActionButton,
 * PickOverrideId, GetCustomPicture and NeedApplyResourcesAfterRibbonLoad.
 */
using AddinExpress.MSO;
using SelveNor.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using stdole;

namespace SelveNor.OfficeRibbon
{
	class ConfigurableRibbonHandler
	{
		/// <summary>
		/// Wraps the original markup and addresses it through the "ns" prefix bound to the root
		/// element's namespace, because XPath cannot match elements in a default namespace without
		/// a prefix.
		/// </summary>
		class RibbonXmlHandler
		{
			private readonly XmlNamespaceManager mgr;
			readonly int outlookRibbonVersion;
			private readonly string rootMgrNamespace;
			private readonly string ribbonId;

			int OutlookRibbonVersion { get { return outlookRibbonVersion; } }

			private readonly XmlDocument doc = new XmlDocument();

			public RibbonXmlHandler(string ribbonId, string xml, int outlookVersion)
			{
				this.ribbonId = ribbonId;
				this.outlookRibbonVersion = outlookVersion;
				doc.LoadXml(xml);

				this.mgr = new XmlNamespaceManager(doc.NameTable);
				this.rootMgrNamespace = doc.DocumentElement.NamespaceURI;
				this.mgr.AddNamespace("ns", rootMgrNamespace);
			}

			public void ImportRibbonMarkup(XmlDocument docReplace)
			{
				// Import the ribbon markup
				var newRibbon = docReplace.DocumentElement;
				if (newRibbon == null || newRibbon.Name != "ribbon")
				{
					Utils.TraceError("Xml for replacement ribbon " + ribbonId + " does not have root element ribbon");
					return;
				}

				var oldRibbon = doc.SelectSingleNode("ns:customUI/ns:ribbon", mgr);
				if (oldRibbon == null)
				{
					Utils.TraceError("Unable to locate element to replace for ribbon " + ribbonId + ": path ns:customUI/ns:ribbon does not resolve to an XML element with namespace " + rootMgrNamespace + ". Check the namespace.");
					return;
				}

				// ImportNode makes a deep copy owned by doc, which ReplaceChild needs because
				// newRibbon belongs to another document.
				var node = doc.ImportNode(newRibbon, true);
				// Inject the ribbon tabs
				oldRibbon.ParentNode.ReplaceChild(node, oldRibbon);

				// Serialize and deserialize to get rid of all auto-generated xmlns="" resulting from namespace-agnostic replacement documents
				var xml = doc.OuterXml.Replace("xmlns=\"\"", "");
				// The Replace removes every literal xmlns="" in the text, including any that were
				// already in the original markup.
				doc.LoadXml(xml);
			}

			public void RemoveBrowseToAttach()
			{
				// This is called only for ribbon versions below 16. The enclosing commands element
				// is removed once it has no child nodes left, and comment nodes count as children.
				var bta = doc.SelectSingleNode("ns:customUI/ns:commands/ns:command[@idMso='BrowseToAttach']", mgr);
				if (bta != null)
				{
					var contComm = bta.ParentNode;
					contComm.RemoveChild(bta);

					if (contComm.ChildNodes.Count == 0)
					{
						contComm.ParentNode.RemoveChild(contComm);
					}
				}
			}

			public void FixInvisibleTabs()
			{
				// Strips getVisible from every top-level tab so that no callback can hide one. A
				// literal visible attribute is left as written.
				var tabs = doc.SelectNodes("ns:customUI/ns:ribbon/ns:tabs/ns:tab", mgr);
				if (tabs != null)
				{
					foreach (XmlNode tabNode in tabs)
					{
						var visibleAttribute = tabNode.Attributes["getVisible"];
						if (visibleAttribute != null)
						{
							tabNode.Attributes.Remove(visibleAttribute);
						}
					}
				}
			}

			public string ToXml()
			{
				// DocumentElement.OuterXml leaves out any XML declaration and any nodes outside
				// the root element.
				return doc.DocumentElement.OuterXml;
			}

			public void FixRibbonSpecificMarkup()
			{
				// Remove the TabComposeTools tabSet, which is not available in Outlook 2010 and earlier
				if (ribbonId == "Microsoft.Outlook.Explorer" && OutlookRibbonVersion < 15)
				{
					// The contextualTabs container is dropped as well when this tab set was its
					// only child.
					var contSetElement = doc.SelectSingleNode("ns:customUI/ns:ribbon/ns:contextualTabs/ns:tabSet[@idMso='TabComposeTools']", mgr);
					if (contSetElement != null)
					{
						var contComm = contSetElement.ParentNode;
						contComm.RemoveChild(contSetElement);

						if (contComm.ChildNodes.Count == 0)
						{
							contComm.ParentNode.RemoveChild(contComm);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reset at the start of each HandleRibbonBeforeLoad and set only after a replacement file
		/// has yielded a source tab.
		/// </summary>
		private bool applyResourcesAfterRibbonLoad;

		/// <summary>
		/// Resolves which button a click on sender should act as: for a split button, the one
		/// PickActionButton chooses; for a plain button, the button itself. Any other sender, or no
		/// choice, gives null.
		/// </summary>
		public string PickOverrideId(object sender)
		{
			var sb = sender as ADXRibbonSplitButton;
			var ab = sb != null ? PickActionButton(sb) : (sender as ADXRibbonButton);
			if (ab != null)
			{
				return ab.Id;
			}

			return null;
		}

		public bool NeedApplyResourcesAfterRibbonLoad { get { return applyResourcesAfterRibbonLoad; } }

		/// <summary>
		/// Keyed by a split button's rewritten id. Item1 is its defaultButton value from the file,
		/// and Item2 is the id PickId mapped that value to, or Item1 when PickId had none.
		/// </summary>
		readonly Dictionary<string, Tuple<string, string>> defaultRibbonButtons = new Dictionary<string, Tuple<string, string>>();
		/// <summary>
		/// Holds the idMso values cleared by MoveGroupsToOwnTab. ProcessLocalizedCaption converts
		/// only the tabs whose idMso is in this set.
		/// </summary>
		private readonly HashSet<string> replacedTabIdMso = new HashSet<string>();

		private string replacedTabCaptions;

		/// <summary>
		/// Image bytes read from the data folder, keyed by the rewritten element id that
		/// getImageDirect_Callback is wired to.
		/// </summary>
		private readonly Dictionary<string, byte[]> customPictures = new Dictionary<string, byte[]>();

		private readonly ISharedFolder ribbonFileFolder;

		private ConfigurableRibbonHandler(ISharedFolder dataFolder)
		{
			ribbonFileFolder = dataFolder;
		}

		[DependencyInjection]
		public ISettingsProvider SettingsProvider { get; set; }

		/// <summary>
		/// The settings provider is used here only to locate the data folder. SettingsProvider
		/// itself is filled by injection, and DefaultRibbonAction reads it with null checks.
		/// </summary>
		public ConfigurableRibbonHandler(ISettingsProvider dataProvider) : this(dataProvider.SharedDataProvider.GetFolder("RibbonXML.V3"))
		{
		}

		private RibbonCommandAction DefaultRibbonAction
		{
			get
			{
				// A null provider, null settings or an unlisted value all fall to default and
				// yield Unknown.
				switch (SettingsProvider?.CurrentSettings?.OverrideDefaultRibbonCommand)
				{
					case JaldeTroRibbonCommand.AttachAll:
						return RibbonCommandAction.AttachAll;
					case JaldeTroRibbonCommand.AttachFile:
						return RibbonCommandAction.AttachFile;
					case JaldeTroRibbonCommand.AttachFolder:
						return RibbonCommandAction.AttachFolder;
					case JaldeTroRibbonCommand.InsertFileRequest:
						return RibbonCommandAction.InsertFileRequest;
					case JaldeTroRibbonCommand.ShowSetup:
						return RibbonCommandAction.ShowSetup;
					case JaldeTroRibbonCommand.Resend:
						return RibbonCommandAction.Resend;
					case JaldeTroRibbonCommand.PrivateMessage:
						return RibbonCommandAction.PrivateMessage;
					default:
						return RibbonCommandAction.Unknown;
				}
			}
		}

		public int OutlookRibbonVersion { get; set; }

		public ADXRibbonTab RibbonTabInlineResponse { get; set; }

		public ADXRibbonTab RibbonTabSendMessage { get; set; }

		public ADXRibbonTab RibbonTabMeetings { get; set; }

		/// <summary>
		/// Records and clears each tab's idMso and gives the tab this caption. The recorded ids are
		/// used by ProcessLocalizedCaption during the next HandleRibbonBeforeLoad, so this must run
		/// before loading for the caption rewrite to happen.
		/// </summary>
		public void MoveGroupsToOwnTab(string tabCaption)
		{
			replacedTabCaptions = tabCaption;
			foreach (var tab in AllTabs)
			{
				if (!string.IsNullOrEmpty(tab.IdMso))
				{
					replacedTabIdMso.Add(tab.IdMso);
					tab.IdMso = "";
				}
				tab.Caption = tabCaption;
			}
		}

		/// <summary>
		/// Yields the three tab properties in fixed order as they currently stand, without skipping
		/// unset ones.
		/// </summary>
		public IEnumerable<ADXRibbonTab> AllTabs
		{
			get
			{
				yield return RibbonTabSendMessage;
				yield return RibbonTabMeetings;
				yield return RibbonTabInlineResponse;
			}
		}

		public void InvalidateRibbon()
		{
			foreach (ADXRibbonTab tab in AllTabs)
			{
				tab.Invalidate();
			}
		}

		/// <summary>
		/// The three known ribbon ids map to a fixed tab. Only other ids consult selveNorPrototype,
		/// falling back to the inline response tab when it is absent or unrecognised.
		/// </summary>
		private ADXRibbonTab GetSourceTab(string ribbonId, XmlDocument docReplace)
		{
			// Determine which tab we are supposed to populate
			ADXRibbonTab tabElement;
			// The XPath has no namespace prefix, so it matches the attribute only on a root ribbon
			// element that has no namespace.
			var prototypeAttribute = docReplace.SelectSingleNode("ribbon/@selveNorPrototype") as XmlAttribute;
			switch (ribbonId)
			{
				case "Microsoft.Outlook.Explorer":
					tabElement = RibbonTabInlineResponse;
					break;
				case "Microsoft.Outlook.Mail.Compose":
					tabElement = RibbonTabSendMessage;
					break;
				case "Microsoft.Outlook.Appointment":
					tabElement = RibbonTabMeetings;
					break;
				default:
					switch (prototypeAttribute?.Value)
					{
						case "compose":
							tabElement = RibbonTabSendMessage;
							break;
						case "appointment":
							tabElement = RibbonTabMeetings;
							break;
						default:
							tabElement = RibbonTabInlineResponse;
							break;
					}
					break;
			}

			// The helper attribute is stripped whichever branch was taken, so it never reaches the
			// final markup.
			prototypeAttribute?.OwnerElement.RemoveAttributeNode(prototypeAttribute);
			return tabElement;
		}

		/// <summary>
		/// Turns a built-in tab that hosts "SelveNor_" groups into a custom tab labelled with the
		/// caption from MoveGroupsToOwnTab. Tabs with a label or getLabel, or whose idMso was not
		/// recorded there, are left alone.
		/// </summary>
		private void ProcessLocalizedCaption(XmlDocument docReplace)
		{
			if (!string.IsNullOrEmpty(replacedTabCaptions))
			{
				// Numbering restarts on each call: the first tab without an id gets "lf_auto_1"
				// and the next gets "lf_auto_2".
				int autoCounter = 0;
				var tabs = docReplace.GetElementsByTagName("tab").Cast<XmlElement>();
				foreach (var tabElement in tabs)
				{
					// Replaced the content of already existing tab of built-in Office for a compose and meeting ribbon. Doing a prefix "SelveNor_" test is more generic than testing for specific names for both compose and meeting group.
					if (tabElement.SelectSingleNode("group[starts-with(@id,'SelveNor_')]") != null)
						if (string.IsNullOrEmpty(tabElement.GetAttribute("label")) && string.IsNullOrEmpty(tabElement.GetAttribute("getLabel")))
						{
							var builtInTabId = tabElement.GetAttribute("idMso");
							if (!string.IsNullOrEmpty(builtInTabId) && replacedTabIdMso.Contains(builtInTabId))
							{
								// Dropping idMso and adding a label turns the built-in tab
								// reference into a custom tab, which then needs an id of its own.
								tabElement.RemoveAttribute("idMso");
								tabElement.SetAttribute("label", replacedTabCaptions);
								if (string.IsNullOrWhiteSpace(tabElement.GetAttribute("id")))
								{
									// Inline response tab has an 'empty' <tab> element, but because <tab> elements aren't required to have an explicit id attribute these should also return true on string.IsNullOrWhiteSpace()
									tabElement.SetAttribute("id", "lf_auto_" + (++autoCounter).ToString("0", CultureInfo.InvariantCulture));
								}
							}
						}
				}
			}
		}

		private void ProcessGroups(XmlDocument docReplace, ButtonIdCollection knownIds)
		{
			// Groups receive label and tip callbacks only. As with every SetAttributes call, their
			// id is remapped first.
			var groups = docReplace.GetElementsByTagName("group").Cast<XmlElement>();
			foreach (var groupElement in groups)
			{
				SetAttributes(groupElement, knownIds, RibbonElementAttributes.Label | RibbonElementAttributes.Tips);
			}
		}

		private void ProcessSplitButtons(XmlDocument docReplace, ButtonIdCollection knownIds)
		{
			var splitButtons = docReplace.GetElementsByTagName("splitButton").Cast<XmlElement>();
			foreach (var splitButton in splitButtons)
			{
				// SetAttributes rewrites the id before it is read back below, so
				// defaultRibbonButtons is keyed by the new id. Because PickId caches per source
				// id, defaultButton maps to the same id its button element received in
				// ProcessButtons. Only the first split button with a given id is recorded, and
				// defaultButton is removed from the markup either way.
				SetAttributes(splitButton, knownIds, RibbonElementAttributes.Visible | RibbonElementAttributes.Size);
				var defaultButton = splitButton.GetAttribute("defaultButton");
				if (!string.IsNullOrWhiteSpace(defaultButton))
				{
					splitButton.RemoveAttribute("defaultButton");
					var id = splitButton.GetAttribute("id");
					if (!string.IsNullOrWhiteSpace(id) && (!defaultRibbonButtons.ContainsKey(id)))
					{
						var firstMatchingId = knownIds.PickId(defaultButton);
						// When PickId finds no mapping, the file's own value is kept so that
						// PickActionButton can still compare against it.
						if (string.IsNullOrEmpty(firstMatchingId))
						{
							firstMatchingId = defaultButton;
						}
						defaultRibbonButtons[id] = Tuple.Create(defaultButton, firstMatchingId);
					}
				}
			}
		}

		private void ProcessCheckBoxes(XmlDocument docReplace, ButtonIdCollection knownIds)
		{
			var checkBoxes = docReplace.GetElementsByTagName("checkBox").Cast<XmlElement>();
			foreach (var checkBox in checkBoxes)
			{
				SetAttributes(checkBox, knownIds, RibbonElementAttributes.Label | RibbonElementAttributes.Description | RibbonElementAttributes.Visible | RibbonElementAttributes.Tips | RibbonElementAttributes.PressedAndAction);
			}
		}

		private void ProcessDropDowns(XmlDocument docReplace, ButtonIdCollection knownIds)
		{
			var dropDowns = docReplace.GetElementsByTagName("dropDown").Cast<XmlElement>();
			foreach (var dropDown in dropDowns)
			{
				SetAttributes(dropDown, knownIds, RibbonElementAttributes.Label | RibbonElementAttributes.Visible | RibbonElementAttributes.Tips | RibbonElementAttributes.HasItems);
			}
		}

		private void ProcessGalleries(XmlDocument docReplace, ButtonIdCollection knownIds)
		{
			var galleries = docReplace.GetElementsByTagName("gallery").Cast<XmlElement>();
			foreach (var galleryelement in galleries)
			{
				var attr = RibbonElementAttributes.Label | RibbonElementAttributes.Description | RibbonElementAttributes.Visible | RibbonElementAttributes.Tips | RibbonElementAttributes.Size | RibbonElementAttributes.HasItems | RibbonElementAttributes.ItemDimensions | RibbonElementAttributes.ShowLabel;
				// Only a gallery whose id ends with "_SecuritySelector" (in any case) and lacks
				// showImage="true" goes without the image callbacks. Example: id
				// "X_SecuritySelector" with no showImage gets no Image flag, while id "X_Other"
				// always gets it.
				if (galleryelement.GetAttribute("showImage") == "true" || !galleryelement.GetAttribute("id").EndsWith("_SecuritySelector", StringComparison.OrdinalIgnoreCase))
				{
					// dropdowns with static catalog items should use the image attribute, not showImage
					attr |= RibbonElementAttributes.Image;
				}
				SetAttributes(galleryelement, knownIds, attr);
			}
		}

		private void ProcessMenus(XmlDocument docReplace, ButtonIdCollection knownIds)
		{
			var menus = docReplace.GetElementsByTagName("menu").Cast<XmlElement>();
			foreach (var menuElement in menus)
			{
				// Observed in inspector ribbon that menu does not support ShowLabel, Image and Enabled
				SetAttributes(menuElement, knownIds, RibbonElementAttributes.Description | RibbonElementAttributes.Visible | RibbonElementAttributes.Tips);
			}
		}

		private void ProcessButtons(XmlDocument docReplace, ButtonIdCollection knownIds)
		{
			var buttons = docReplace.GetElementsByTagName("button").Cast<XmlElement>();
			foreach (var buttonElement in buttons)
			{
				// Every button gets action, label, description, tip and showLabel wiring, and the
				// parent element's name decides whether visibility and image are added.
				var attr = RibbonElementAttributes.Action | RibbonElementAttributes.Label | RibbonElementAttributes.Description | RibbonElementAttributes.Tips | RibbonElementAttributes.ShowLabel;
				var parentName = buttonElement.ParentNode.Name;
				if (parentName != "splitButton")
				{
					// split button derives its visibility from source buttons
					attr |= RibbonElementAttributes.Visible;
				}
				if (parentName != "dialogBoxLauncher" && parentName != "dropDown")
				{
					// dialog box launcher does not support images; dropdown requires image to be on item
					attr |= RibbonElementAttributes.Image;
				}
				SetAttributes(buttonElement, knownIds, attr);
			}
		}

		public string HandleRibbonBeforeLoad(string ribbonId, string xml)
		{
			// Let us get out of here if no settings folder was found
			applyResourcesAfterRibbonLoad = false;
			// The wrapper is built before the folder is checked, so the version fixes below run
			// even when no replacement file exists.
			var doc = new RibbonXmlHandler(ribbonId, xml, OutlookRibbonVersion);
			if (ribbonFileFolder != null)
			{
				using (var stream = ribbonFileFolder?.Open(ribbonId + ".xml"))
				{
					if (stream != null)
					{
						// We have found a 'replace ribbon file' that we should use to replace the default one
						// We use the default ribbon Id element because the replacement file doesn't have to specify this. It's specified in code,
						// The future will tell us how this works out when adding additional tabs
						var docReplace = new XmlDocument();
						// With no resolver set, external resources referenced by the file are not
						// fetched while it loads.
						docReplace.XmlResolver = null;

						try
						{
							docReplace.Load(stream);
						}
						catch (Exception e)
						{
							// After a load failure, processing continues. ImportRibbonMarkup later
							// rejects any document whose root element is missing or is not ribbon.
							Utils.Trace(e);
							// Does not have to throw an exception because the Xml is not used for the ribbon.xml.. 
						}

						var knownIds = new ButtonIdCollection();

						// Determine which tab we are supposed to populate
						var tabElement = GetSourceTab(ribbonId, docReplace);
						if (tabElement == null)
						{
							// Without a tab, the xml is returned exactly as passed in, which also
							// skips the fixes below.
							return xml;
						}

						// Ids must be collected before any Process step, because each step calls
						// PickId and a null returned too early would stay cached.
						knownIds.CollectKnownIds(tabElement);

						applyResourcesAfterRibbonLoad = true;
						ProcessLocalizedCaption(docReplace);

						// Buttons are processed before split buttons, and the split buttons then
						// resolve their defaultButton through the same PickId cache.
						ProcessGroups(docReplace, knownIds);
						ProcessButtons(docReplace, knownIds);
						ProcessSplitButtons(docReplace, knownIds);
						ProcessMenus(docReplace, knownIds);
						ProcessGalleries(docReplace, knownIds);
						ProcessDropDowns(docReplace, knownIds);
						ProcessCheckBoxes(docReplace, knownIds);

						doc.ImportRibbonMarkup(docReplace);
					}
				}
			}

			doc.FixRibbonSpecificMarkup();

			if (this.OutlookRibbonVersion < 16)
			{
				doc.RemoveBrowseToAttach();
			}

			doc.FixInvisibleTabs();

			return doc.ToXml();
		}

		/// <summary>
		/// Sets setAttributeName only when attributeName is blank and, if the two names differ,
		/// setAttributeName is blank as well. Example: for ("label", "getLabel", ...), an element
		/// that already has label="Send" or a getLabel is left alone.
		/// </summary>
		private static void SetAttributeIfEmpty(XmlElement element, string attributeName, string setAttributeName, string setValue)
		{
			if (string.IsNullOrWhiteSpace(element.GetAttribute(attributeName)))
			{
				if (attributeName == setAttributeName || string.IsNullOrWhiteSpace(element.GetAttribute(setAttributeName)))
				{
					element.SetAttribute(setAttributeName, setValue);
				}
			}
		}

		/// <summary>
		/// In this single-name form, attributeName is filled only when it is empty or whitespace.
		/// </summary>
		private static void SetAttributeIfEmpty(XmlElement element, string attributeName, string setValue)
		{
			SetAttributeIfEmpty(element, attributeName, attributeName, setValue);
		}

		private void SetAttributes(XmlElement element, ButtonIdCollection knownIds, RibbonElementAttributes attributes)
		{
			// Elements without an id are left untouched, callbacks included.
			var originalId = element.GetAttribute("id");
			if (string.IsNullOrEmpty(originalId))
			{
				return;
			}
			// Ids that PickId cannot map keep their original value.
			var realId = knownIds.PickId(originalId);
			if (realId == null)
			{
				realId = originalId;
			}
			element.SetAttribute("id", realId);

			if ((attributes & RibbonElementAttributes.Action) == RibbonElementAttributes.Action)
			{
				// Three flags can fill onAction. Whichever applies first in this method wins,
				// because later calls find it already set.
				SetAttributeIfEmpty(element, "onAction", "onActionCommon_Callback");
			}
			if ((attributes & RibbonElementAttributes.Label) == RibbonElementAttributes.Label)
			{
				SetAttributeIfEmpty(element, "label", "getLabel", "getLabel_Callback");
			}
			if ((attributes & RibbonElementAttributes.Description) == RibbonElementAttributes.Description)
			{
				SetAttributeIfEmpty(element, "description", "getDescription", "getDescription_Callback");
			}
			if ((attributes & RibbonElementAttributes.Visible) == RibbonElementAttributes.Visible)
			{
				SetAttributeIfEmpty(element, "visible", "getVisible", "getVisible_Callback");
				SetAttributeIfEmpty(element, "enabled", "getEnabled", "getEnabled_Callback");
				SetAttributeIfEmpty(element, "keytip", "getKeytip", "getKeytip_Callback");
			}
			if ((attributes & RibbonElementAttributes.Tips) == RibbonElementAttributes.Tips)
			{
				SetAttributeIfEmpty(element, "screentip", "getScreentip", "getScreenTip_Callback");
				SetAttributeIfEmpty(element, "supertip", "getSupertip", "getSuperTip_Callback");
			}
			if ((attributes & RibbonElementAttributes.Image) == RibbonElementAttributes.Image)
			{
				SetAttributeIfEmpty(element, "showImage", "getShowImage", "getShowImage_Callback");
				var imageMso = element.GetAttribute("imageMso");
				// When imageMso is present, no image callback is added. An image file named in the
				// element is handled further down.
				if (string.IsNullOrWhiteSpace(imageMso))
				{
					SetAttributeIfEmpty(element, "image", "getImage", "getImage_Callback");
				}
			}
			if ((attributes & RibbonElementAttributes.Size) == RibbonElementAttributes.Size)
			{
				SetAttributeIfEmpty(element, "size", "getSize", "getSize_Callback");
			}
			if ((attributes & RibbonElementAttributes.HasItems) == RibbonElementAttributes.HasItems)
			{
				SetAttributeIfEmpty(element, "itemCount", "getItemCount", "getItemCount_Callback");
				SetAttributeIfEmpty(element, "itemImage", "getItemImage", "getItemImage_Callback");
				SetAttributeIfEmpty(element, "itemID", "getItemID", "getItemID_Callback");
				SetAttributeIfEmpty(element, "itemLabel", "getItemLabel", "getItemLabel_Callback");
				SetAttributeIfEmpty(element, "itemScreentip", "getItemScreentip", "getItemScreenTip_Callback");
				SetAttributeIfEmpty(element, "itemSupertip", "getItemSupertip", "getItemSuperTip_Callback");
				SetAttributeIfEmpty(element, "selectedItemIndex", "getSelectedItemIndex", "getSelectedItemIndex_Callback");
				SetAttributeIfEmpty(element, "onAction", "onActionSelected_Callback");
			}
			if ((attributes & RibbonElementAttributes.ItemDimensions) == RibbonElementAttributes.ItemDimensions)
			{
				SetAttributeIfEmpty(element, "itemHeight", "getItemHeight", "getItemHeight_Callback");
				SetAttributeIfEmpty(element, "itemWidth", "getItemWidth", "getItemWidth_Callback");
			}
			if ((attributes & RibbonElementAttributes.PressedAndAction) == RibbonElementAttributes.PressedAndAction)
			{
				SetAttributeIfEmpty(element, "pressed", "getPressed", "getPressed_Callback");
				SetAttributeIfEmpty(element, "onAction", "onActionState_Callback");
			}
			if ((attributes & RibbonElementAttributes.Image) == RibbonElementAttributes.Image)
			{
				// A plain file name in image is loaded from the data folder. ribbonFileFolder is
				// non-null here because SetAttributes is reached only through the branch of
				// HandleRibbonBeforeLoad that checked it. Names containing a directory separator
				// are left as written.
				var imageName = element.GetAttribute("image");
				if (!string.IsNullOrWhiteSpace(imageName))
				{
					if (!imageName.Contains(Path.DirectorySeparatorChar))
					{
						// Should be reachable from my data folder
						using (var stream = ribbonFileFolder.Open(imageName))
						{
							if (stream != null)
							{
								var arr = new byte[stream.Length];
								int offset = 0, read;
								// Read may return fewer bytes than requested, so the loop
								// continues until the array is full or the stream ends.
								while (offset < arr.Length && (read = stream.Read(arr, offset, arr.Length - offset)) > 0)
									offset += read;
								// The static image attribute is replaced by
								// getImageDirect_Callback. The earlier SetAttributeIfEmpty call
								// did not set getImage, because image was not empty at that point.
								element.RemoveAttribute("image");
								customPictures[realId] = arr;
								element.SetAttribute("getImage", "getImageDirect_Callback");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Decodes the stored bytes with Image.FromStream and converts the result through
		/// PictureConverter. An id with no stored bytes gives null.
		/// </summary>
		public IPictureDisp GetCustomPicture(string id)
		{
			if (customPictures.ContainsKey(id))
			{
				{
					using (var stream = new MemoryStream(customPictures[id]))
					using (var image = Image.FromStream(stream))
					{
						return PictureConverter.ImageToPictureDisp(image);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Only the split button's first control is examined, and it must be a menu. A settings
		/// override outranks the file's defaultButton. When neither gives an action, the first
		/// button wins, or the one whose id equals the mapped defaultButton id. Otherwise the first visible
		/// button is the fallback, else null.
		/// </summary>
		public ADXRibbonButton PickActionButton(ADXRibbonSplitButton button)
		{
			if (button.Controls.Count > 0)
			{
				var menu = button.Controls[0].AsRibbonMenu;
				if (menu != null)
				{
					ADXRibbonButton fallbackDefaultAction = null;
					// When this split button has no entry but exactly one split button default was
					// recorded, that default is used instead.
					var defaultIdTuple = defaultRibbonButtons.ContainsKey(button.Id) ? defaultRibbonButtons[button.Id] : null;
					if (defaultIdTuple == null && defaultRibbonButtons.Count == 1)
					{
						defaultIdTuple = defaultRibbonButtons.First().Value;
					}
					var defaultId = defaultIdTuple == null ? null : defaultIdTuple.Item1;
					var ribbonAction = DefaultRibbonAction;
					// A settings override wins. Otherwise the action is derived from the file's
					// defaultButton and may still be Unknown.
					if (ribbonAction == RibbonCommandAction.Unknown && !string.IsNullOrEmpty(defaultId))
					{
						ribbonAction = RibbonConventions.GetRibbonAction(defaultId);
					}
					for (int i = 0; i < menu.Controls.Count; i++)
					{
						var child = menu.Controls[i].AsRibbonButton;
						if (child != null)
						{
							if (ribbonAction == RibbonCommandAction.Unknown)
							{
								// defaultId is non-blank only when defaultIdTuple exists, so Item2
								// is read only in that case. With no defaultId, the first button
								// is returned.
								if (string.IsNullOrWhiteSpace(defaultId) || child.Id == defaultIdTuple.Item2)
								{
									return child;
								}
							}
							else
							{
								// Child ids pass through GetRibbonId before their action is looked
								// up, just as in PickId.
								var resolvedChildId = RibbonConventions.GetRibbonId(child.Id);
								if (RibbonConventions.GetRibbonAction(resolvedChildId) == ribbonAction)
								{
									return child;
								}
							}

							// Remembers the first visible button seen that did not match, which is
							// returned if the loop finds no match.
							if (fallbackDefaultAction == null && child.Visible)
							{
								fallbackDefaultAction = child;
							}
						}
					}
					return fallbackDefaultAction;
				}
			}
			return null;
		}
	}
}
