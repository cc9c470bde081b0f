/*
 * Serves setting values from an XML document. A key name containing '/' is run as an XPath query,
 * and a type attribute on the matched node picks the conversion. When that finds nothing, the name
 * is looked up among key/value lines parsed from the custom settings node. The typed getters fetch
 * the raw value this way and leave conversion to CustomSettingsHelper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.XPath;

namespace SelveNor.Settings.ValueProviders
{
	internal class SharedSettingsXmlResponseProvider : ISharedSettingsValueProvider
	{
		private readonly XPathNavigator xml;
		private readonly Dictionary<string,string> customLines;

		public SharedSettingsXmlResponseProvider(IXPathNavigable doc)
		{
			xml = doc.CreateNavigator();
			// client_custom_settings wins over custom_settings; if neither exists, null is parsed.
			var custom = xml.SelectSingleNode("user/client_custom_settings") ?? xml.SelectSingleNode("user/custom_settings");
			customLines = CustomSettingsHelper.ParseCustomLines(custom?.Value);
		}

		public ValueSet<object?> GetValue(ValueKey key)
		{
			// For each alias, the XPath match is tried before that alias's custom line; the next
			// alias is tried only after both miss.
			foreach (var item in key.AllKeys)
			{
				if (item.Contains('/'))
				{
					// valid xpath, assume overriding provider wants override via XML node
					var node = xml.SelectSingleNode(item);
					if (node != null)
					{
						var v = node.Value;
						var typeAttr = node.SelectSingleNode("@type")?.Value;

						// Bool accepts only lowercase "true" or "false". Integer uses
						// NumberStyles.None, so "-1" or " 5" fail. Such misses fall through to the
						// custom line lookup. Array collects the non-empty text of every
						// descendant element.
						switch (typeAttr)
						{
							case "bool":
							case "boolean":
								switch (v)
								{
									case "true":
										return new ValueSet<object?>(true, new XmlNodeSourceInfo(node));
									case "false":
										return new ValueSet<object?>(false, new XmlNodeSourceInfo(node));
								}

								break;
							case "integer":
								if (uint.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out uint xmlUint))
									return new ValueSet<object?>(xmlUint, new XmlNodeSourceInfo(node));
								break;
							case "array":
								{
									List<string> values = new ();
									foreach (XPathNavigator child in node.SelectDescendants(XPathNodeType.Element, false))
									{
										var vc = child.Value;
										if (!String.IsNullOrEmpty(vc))
											values.Add(vc);
									}
									return new ValueSet<object?>(values.ToArray(), new XmlNodeSourceInfo(node));
								}
							default:
								return new ValueSet<object?>(v, new XmlNodeSourceInfo(node));
						}
					}
				}

				// when nothing found in XML, return custom line value if any found
				var custval = GetCustomValue(item);

				if (custval != null)
					return custval.Value;
			}
			return default;
		}

		private ValueSet<object?>? GetCustomValue(string keyName)
		{
			if (customLines.ContainsKey(keyName))
			{
				// A missing line value becomes "", with source text such as "CustomLine:BaseUrl".
				return new ValueSet<object?>(customLines[keyName] ?? "", String.Format(CultureInfo.CurrentCulture, "CustomLine:{0}", keyName));
			}
			return null;
		}

		private readonly struct XmlNodeSourceInfo
		{
			public XPathNavigator Node { get; }

			public XmlNodeSourceInfo(XPathNavigator node)
			{
				Node = node;
			}

			/// <summary>
			/// An element BaseUrl under settings under user gives "xml:user/settings/BaseUrl".
			/// </summary>
			public override string ToString()
			{
				StringBuilder ret = new StringBuilder(Node.Name);
				var next = Node.Clone();
				while (next.MoveToParent())
					if (next.NodeType == XPathNodeType.Element)
					{
						ret.Insert(0, '/');
						ret.Insert(0, next.Name);
					}
				ret.Insert(0, "xml:");
				return ret.ToString();
			}
		}

		public ValueSet<bool?> GetValueBool(ValueKey keyName)
		{
			var value = GetValue(keyName);
			return CustomSettingsHelper.GetValueBool(value);
		}

		public ValueSet<int?> GetValueInt32(ValueKey keyName)
		{
			var value = GetValue(keyName);
			return CustomSettingsHelper.GetValueInt32(value);
		}

		public ValueSet<string[]?> GetValueArray(ValueKey keyName)
		{
			return CustomSettingsHelper.GetValueArray(GetValue(keyName));
		}
	}
}
