/*
 * Wraps an XPathNavigator positioned on a response node and answers XPath queries against it.
 * GetData reads the first matching value, and SelectNodes yields child parsers positioned on each
 * matched node, so later paths resolve relative to those nodes. ReadErrors gathers error messages
 * from either of two layouts. A default instance has no navigator: IsEmpty reports that, and
 * GetData, ReadErrors and SelectNodes then return null or nothing. Equality compares navigator
 * references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using SelveNor.Settings.ValueProviders;

namespace SelveNor.Services.XmlServices
{
	public struct ResponseContentParserXml : IResponseContentParser, IEquatable<ResponseContentParserXml>, IResponseContentConverter
	{
		readonly XPathNavigator navigator;
		public ResponseContentParserXml(IXPathNavigable element)
		{
			if (element == null)
				throw new ArgumentNullException("element");
			// Only this public constructor rejects null; the private one takes a navigator from a
			// query result.
			navigator = element.CreateNavigator();
		}

		public IXPathNavigable ConvertResponseToXmlDocument()
		{
			var doc = new System.Xml.XmlDocument();
			// Reparses the current node's markup, so a parser obtained from SelectNodes yields a
			// document rooted at that node.
			doc.LoadXml(navigator.OuterXml);
			return doc;
		}

		public ISharedSettingsValueProvider GetSettingsProvider()
		{
			return new SharedSettingsXmlResponseProvider(ConvertResponseToXmlDocument());
		}

		ResponseContentParserXml(XPathNavigator navigator)
		{
			this.navigator = navigator;
		}

		public override bool Equals(object obj)
		{
			return obj is ResponseContentParserXml && Equals((ResponseContentParserXml)obj);
		}
		public override int GetHashCode()
		{
			if (navigator != null)
				return navigator.GetHashCode();
			else
				return 0;
		}
		public bool Equals(ResponseContentParserXml other)
		{
			// This is a reference comparison, so two parsers over equal XML from separate loads
			// are not equal.
			return this.navigator == other.navigator;
		}
		public static bool operator ==(ResponseContentParserXml value1, ResponseContentParserXml value2)
		{
			return value1.Equals(value2);
		}
		public static bool operator !=(ResponseContentParserXml value1, ResponseContentParserXml value2)
		{
			return !value1.Equals(value2);
		}

		public bool IsEmpty => navigator == null;
		public string[] ReadErrors()
		{
			if (navigator == null)
				return null;
			var errors = new List<string>();
			Action<string> addError = delegate(string value)
				{
					// Values are trimmed and de-duplicated, so '  disk full ' and 'disk full'
					// count as one entry.
					if (!string.IsNullOrWhiteSpace(value))
					{
						string strValue = value.Trim();
						if (!errors.Contains(strValue))
							errors.Add(strValue);
					}
				};

			foreach (var item in SelectValues("errors/error"))
			{
				addError(item);
			}
			// The error/message layout is read only when errors/error produced nothing.
			if (errors.Count == 0)
			{
				// legacy v1 response format, when we only errors 'error' element with 'message' child; example:
				// <?xml version="1.0" encoding="UTF-8"?>
				// <error>
				//	<message>Missing data folder '...' </message>
				// </error>
				foreach (var item in SelectValues("error/message"))
				{
					addError(item);
				}
			}
			// Null, not an empty array, means no errors were found.
			return errors.Count != 0 ? errors.ToArray() : null;
		}
		
		IEnumerable<string> SelectValues(string xpath)
		{
			return SelectNavigators(xpath).Select(n => n.Value);
		}

		IEnumerable<XPathNavigator> SelectNavigators(string xpath)
		{
			foreach (XPathNavigator node in navigator.Select(xpath))
				yield return node;
		}

		public string GetData(string path)
		{
			if (navigator == null)
				return null;
			return SelectValues(path).FirstOrDefault();
		}

		public IEnumerable<IResponseContentParser> SelectNodes(string collectionFieldPath, string elementName)
		{
			if (navigator != null)
			{
				// With collectionFieldPath items and elementName item, the query is items/item.
				var xpath = collectionFieldPath + "/" + elementName;
				foreach (XPathNavigator navigator in navigator.Select(xpath))
					yield return new ResponseContentParserXml(navigator);
			}
		}
	}
}
