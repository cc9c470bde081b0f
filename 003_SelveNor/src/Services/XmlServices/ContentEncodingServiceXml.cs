/*
 * Bridges the HTTP layer and XML payloads: it names the XML content type and the attachment
 * endpoint, round-trips response bodies through XmlDocument between streams and strings, and
 * builds the writers and parsers that other code uses. CreateParser sends JSON-typed responses to
 * the JSON service, so one instance can read either format. The attachment-list and chunk-list
 * parsers deserialize fixed XML contract types and flatten them into plain info arrays, and return
 * null when the body holds no entries.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using SelveNor.Fta;
using SelveNor.Fta.LegacyXml;
using SelveNor.HttpHelpers;

namespace SelveNor.Services.XmlServices
{
	public class ContentEncodingServiceXml : IContentEncodingService
	{
		public string RequestContentType => "text/xml";

		public string AttachmentServiceRelativeUrlData => "attachments.xml";

		public T Deserialize<T>(string value)
		{
			using (StringReader svr = new StringReader(value))
			{
				var ser = new XmlSerializer(typeof(T));
				return (T)ser.Deserialize(svr);
			}
		}

		public HttpResponseData Load(Stream stream)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// Malformed XML throws here before anything is returned, and the stored Response is
			// the document's re-serialized OuterXml rather than the raw bytes.
			xmlDoc.Load(stream);
			return new HttpResponseData { ContentType = RequestContentType, Response = xmlDoc.OuterXml };
		}
		public void Save(Stream stream, HttpResponseData content)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(content.Response);
			xmlDoc.Save(stream);
		}

		public IContentSerializer CreateContentSerializer(string rootElementName, TextWriter writer)
		{
			ContentSerializerXml res = new ContentSerializerXml(writer, rootElementName);
			// The constructor has already written the opening root tag to writer before Buildup
			// runs, and the caller must dispose the result to emit the closing tag.
			ClassFactory.Instance.Buildup(res, false);
			return res;
		}

		public string CreateContentArray(string rootElementName, string elementName, string[] values)
		{
			return ContentSerializerXml.CreateArrayXml(rootElementName, elementName, values);
		}

		public IResponseContentParser CreateParser(HttpResponseData response)
		{
			// Matches content types such as application/json or application/problem+json; a null
			// content type is tested as empty and falls through to XML.
			if (Regex.IsMatch(response.ContentType ?? "", @"(/|\+)json"))
			{
				var svc = ClassFactory.Instance.CreatePolicy<ContentEncodingServiceJson>();
				return svc.CreateParser(response);
			}
			
			var text = response.Response;
			// A null or whitespace-only body yields the default struct rather than a null
			// reference, so callers see IsEmpty as true.
			if (text != null && !Regex.IsMatch(text, @"^\s*$", RegexOptions.Singleline))
			{
				var xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(text);
				return new ResponseContentParserXml(xmlDoc);
			}
			else
				return default(ResponseContentParserXml);
		}
		public UploadedAttachmentInfo[] ParseGetAvailableAttachmentsResponse(HttpResponseData response)
		{
			using (StringReader text = new StringReader(response.Response))
			{
				var attachsSerializer = new XmlSerializer(typeof(UploadedAttachmentsXml));
				var atts = (UploadedAttachmentsXml)attachsSerializer.Deserialize(text);
				// A body with no attachment entries falls through to return null, not an empty
				// array.
				if (atts != null && atts.Attachments != null)
					return atts.Attachments.Select(a => a.Info).ToArray();
			}
			return null;
		}

		public ChunkInfoElement[] ParseGetChunksResponse(HttpResponseData response)
		{
			var result = response.Response;
			// Unlike the attachment parser, a null or empty body is checked first and returns null
			// without deserializing.
			if (!string.IsNullOrEmpty(result))
			{
				using (StringReader sw = new StringReader(result))
				{
					var serializer = new XmlSerializer(typeof(ChunkDataXml));
					var data = (ChunkDataXml)serializer.Deserialize(sw);
					if (data != null && data.Chunks != null)
						return data.Chunks.Select(c => new ChunkInfoElement { Id = c.Id, Size = c.Size }).ToArray();
				}
			}
			return null;
		}
	}
}
