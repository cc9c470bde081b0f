/*
 * Reads settings from an XML user response. Keys that contain a slash are XPath queries, and the
 * text of the node they find is converted according to its type attribute. Every key may also be
 * found among the custom setting lines parsed from the response. The typed getters all go through
 * GetValue and pass its result to CustomSettingsHelper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.XPath;

namespace SelveNor.Settings.ValueProviders {

	class SharedSettingsXmlResponseProvider : ISharedSettingsValueProvider {

		private XPathNavigator xml;
		private Dictionary<string, string> customLines;

		public SharedSettingsXmlResponseProvider(IXPathNavigable doc) {
			this.xml = doc.CreateNavigator();
			// client_custom_settings is preferred; custom_settings is read only when it is absent.
			XPathNavigator customSettings = (this.xml.SelectSingleNode("user/client_custom_settings") ?? this.xml.SelectSingleNode("user/custom_settings"));
			this.customLines = CustomSettingsHelper.ParseCustomLines(customSettings != null ? customSettings.Value : null);
		}

		private ValueSet<object>? GetCustomValue(string keyName) {
			if (this.customLines.ContainsKey(keyName)) {
				// A custom line stored as null comes back as an empty string, tagged with its key
				// for tracing.
				return new ValueSet<object>(this.customLines[keyName] ?? "", string.Format(CultureInfo.CurrentCulture, "CustomLine:{0}", keyName));
			}
			return null;
		}

		public ValueSet<object> GetValue(ValueKey key) {
			// Keys are tried in order and the first that yields a value wins. A key whose XML node
			// is missing or fails conversion still gets a custom line lookup.
			foreach (var keyName in key.AllKeys) {
				if (keyName.Contains("/")) {
					XPathNavigator node = this.xml.SelectSingleNode(keyName);
					if (node != null) {
						string value = node.Value;
						string typeAttr = node.SelectSingleNode("@type")?.Value;
						switch (typeAttr) {
							case "bool":
							case "boolean":
								// Only exact lowercase "true" or "false" convert. A value such as
								// "True" breaks out and falls through to the custom lookup.
								switch (value) {
									case "true":
										return new ValueSet<object>((object)true, new XmlNodeSourceInfo(node));
									case "false":
										return new ValueSet<object>((object)false, new XmlNodeSourceInfo(node));
								}
								break;
							case "integer":
								uint resUInt;
								// NumberStyles.None accepts digits only, so "42" gives 42u while
								// "-1", " 42" or "4,2" fail and fall through.
								if (uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out resUInt)) {
									return new ValueSet<object>(resUInt, new XmlNodeSourceInfo(node));
								}
								break;
							case "array":
								var resList = new List<string>();
								// All descendant elements are collected, not only direct children,
								// and empty ones are skipped.
								foreach (XPathNavigator child in node.SelectDescendants(XPathNodeType.Element, false)) {
									string curString = child.Value;
									if (!string.IsNullOrEmpty(curString)) {
										resList.Add(curString);
									}
								}
								return new ValueSet<object>(resList.ToArray(), new XmlNodeSourceInfo(node));
							default:
								// Untyped nodes return their raw text, even when it is empty.
								return new ValueSet<object>(value, new XmlNodeSourceInfo(node));
						}
					}
				}
				var rvCustom = this.GetCustomValue(keyName);
				if (rvCustom != null) return rvCustom.Value;
			}
			return default(ValueSet<object>);
		}

		public ValueSet<bool?> GetValueBool(ValueKey keyName) {
			return CustomSettingsHelper.GetValueBool(this.GetValue(keyName));
		}

		public ValueSet<int?> GetValueInt32(ValueKey keyName) {
			return CustomSettingsHelper.GetValueInt32(this.GetValue(keyName));
		}

		public ValueSet<string[]> GetValueArray(ValueKey keyName) {
			return CustomSettingsHelper.GetValueArray(this.GetValue(keyName));
		}

		struct XmlNodeSourceInfo {

			public XPathNavigator Node;

			public XmlNodeSourceInfo(XPathNavigator node) {
				this.Node = node;
			}

			/// <summary>
			/// Builds the element path: a node flag under user/settings gives
			/// "xml:user/settings/flag". The clone keeps the stored navigator in place, and
			/// non-element ancestors such as the root are skipped.
			/// </summary>
			public override string ToString() {
				// we should show all the way up to the start of "user"
				StringBuilder sb = new StringBuilder(this.Node.Name);
				XPathNavigator currentNode = this.Node.Clone();
				while (currentNode.MoveToParent()) {
					if (currentNode.NodeType == XPathNodeType.Element) {
						sb.Insert(0, '/');
						sb.Insert(0, currentNode.Name);
					}
				}
				sb.Insert(0, "xml:");
				return sb.ToString();
			}
		}

	}

}
