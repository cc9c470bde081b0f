/*
 * Writes a flat XML object to a TextWriter piece by piece. The constructor emits the opening root
 * tag, each WriteField or WriteArray call appends one child element, and Dispose appends the
 * closing tag, so all writes must fall between construction and disposal. Field values are escaped
 * through a shared XmlDocument element, while tag names are written as given. The string-only
 * constructor owns a StringWriter, and ToString returns that writer's text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using SelveNor.HttpHelpers;

namespace SelveNor.Services.XmlServices
{
	public sealed class ContentSerializerXml : IContentSerializer
	{
		static readonly XmlDocument EncodeDoc = new XmlDocument();
		
		static string XmlEncode(string text)
		{
			// Setting InnerText and then reading InnerXml escapes markup characters; for example,
			// a<b&c becomes a&lt;b&amp;c.
			var doc = EncodeDoc.CreateElement("x");
			doc.InnerText = text;
			return doc.InnerXml;
		}

		readonly TextWriter _writer;
		readonly bool _disposeWriter;
		readonly string _rootElementName;
		bool isDisposed;

		public void Dispose()
		{
			// The flag turns a second Dispose into a no-op, so the closing tag is written once.
			if (!isDisposed)
			{
				isDisposed = true;
				_writer.Write(string.Format(CultureInfo.InvariantCulture, "</{0}>", _rootElementName));
				// Only a writer that the serializer created itself is flushed and disposed; a
				// writer passed in by the caller stays open.
				if (_disposeWriter)
				{
					_writer.Flush();
					_writer.Dispose();
				}
			}
		}

		public ContentSerializerXml(TextWriter writer, string rootElementName)
			: this(writer, rootElementName, false)
		{
		}
		public ContentSerializerXml(TextWriter writer, string rootElementName, bool disposeWriter)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			_writer = writer;
			_rootElementName = rootElementName;
			_disposeWriter = disposeWriter;
			_writer.Write(string.Format(CultureInfo.InvariantCulture, "<{0}>", _rootElementName));
		}

		public ContentSerializerXml(string rootElementName)
			: this(new StringWriter(CultureInfo.InvariantCulture), rootElementName, true)
		{
		}
		public override string ToString()
		{
			// Before Dispose this text lacks the closing root tag.
			return _writer.ToString();
		}
		
		static void WriteXmlEncoded(TextWriter writer, string tag, string encodedValue)
		{
			writer.Write(string.Format(CultureInfo.InvariantCulture, "<{0}>{1}</{0}>", tag, encodedValue));
		}
		static void WriteXml(TextWriter writer, string tag, string value)
		{
			WriteXmlEncoded(writer, tag, XmlEncode(value));
		}
		static void WriteXml(TextWriter writer, string tag, bool value)
		{
			WriteXmlEncoded(writer, tag, value ? "true" : "false");
		}

		public void WriteField(string fieldName, bool value)
		{
			WriteXml(_writer, fieldName, value);
		}
		public void WriteField(string fieldName, string value, TextMode textMode)
		{
			// textMode has no effect on the XML output.
			WriteField(fieldName, value);
		}
		public void WriteField(string fieldName, string value)
		{
			// A null string writes no element, so the field is absent rather than empty.
			if (value != null)
				WriteXml(_writer, fieldName, value);
		}
		public void WriteField(string fieldName, int value)
		{
			// The invariant culture keeps a number such as -1234 free of group separators.
			WriteField(fieldName, value.ToString(CultureInfo.InvariantCulture));
		}
		public void WriteArray(string fieldName, string elementName, IEnumerable<string> values)
		{
			_writer.Write(CreateArrayXml(fieldName, elementName, values));
		}
		
		/// <summary>
		/// For ids, id and [a, b] this returns &lt;ids
		/// type="array"&gt;&lt;id&gt;a&lt;/id&gt;&lt;id&gt;b&lt;/id&gt;&lt;/ids&gt;; a null or
		/// empty sequence gives a self-closing ids element with only the type attribute.
		/// </summary>
		internal static string CreateArrayXml(string fieldName, string elementName, IEnumerable<string> values)
		{
			var doc = new XmlDocument();
			
			XmlElement root = doc.CreateElement(fieldName);
			doc.AppendChild(root);

			root.SetAttribute("type", "array");
			if (values != null)
				foreach (var value in values)
				{
					var element = doc.CreateElement(elementName);
					element.InnerText = value;
					root.AppendChild(element);
				}
			return root.OuterXml;
		}
	}
}
