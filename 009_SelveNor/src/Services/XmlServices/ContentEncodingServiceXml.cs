/*
 * Implements the XML form of the content encoding service. It names the request content type and
 * the attachment endpoint, round-trips response bodies through XmlDocument, and creates XML
 * serializers and parsers. It also deserializes the legacy attachment and chunk list formats.
 * CreateParser hands JSON-typed responses to the JSON encoding service, so a caller holding this
 * instance can still parse JSON replies.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using SelveNor.HttpHelpers;
using SelveNor.Fta;

using LegacyXml = SelveNor.Fta.LegacyXml;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelveNor.Services.XmlServices
{
	public class ContentEncodingServiceXml : IContentEncodingService
	{
		public string RequestContentType {
			get { return "text/xml"; }
		}

		public string AttachmentServiceRelativeUrlData {
			get { return "attachments.xml"; }
		}

		public T Deserialize<T>(string value)
		{
			using (var reader = new StringReader(value))
			{
				var serializer = new XmlSerializer(typeof(T));
				return (T)serializer.Deserialize(reader);
			}
		}

		/// <summary>
		/// The stored body is the document's OuterXml rather than the raw stream bytes. ContentType
		/// is set to "text/xml" whatever the stream held.
		/// </summary>
		public HttpResponseData Load(Stream stream)
		{
			var xmlDocument = new XmlDocument();
			xmlDocument.Load(stream);

			return new HttpResponseData {
				ContentType = RequestContentType,
				Response = xmlDocument.OuterXml
			};
		}
		/// <summary>
		/// Parsing with LoadXml before writing means a body that is not well-formed XML throws
		/// instead of being saved.
		/// </summary>
		public void Save(Stream stream, HttpResponseData content)
		{
			var xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(content.Response);

			xmlDocument.Save(stream);
		}

		public IContentSerializer CreateContentSerializer(string rootElementName, TextWriter writer)
		{
			var retval = new ContentSerializerXml(writer, rootElementName);
			ClassFactory.Instance.Buildup(retval, false);
			return retval;
		}

		public string CreateContentArray(string rootElementName, string elementName, string[] values)
		{
			return ContentSerializerXml.CreateArrayXml(rootElementName, elementName, values);
		}

		public IResponseContentParser CreateParser(HttpResponseData response)
		{
			// Matches "/json" or "+json" anywhere in the content type, e.g. "application/json" or
			// "application/problem+json". A null content type is treated as empty.
			if (Regex.IsMatch(response.ContentType ?? "", @"(/|\+)json"))
			{
				return ClassFactory.Instance.CreatePolicy<ContentEncodingServiceJson>().CreateParser(response);
			}

			var responseBody = response.Response;
			// Null, empty or whitespace-only bodies yield no parser rather than an XML parse
			// error.
			if (responseBody != null && !Regex.IsMatch(responseBody, @"^\s*$", RegexOptions.Singleline))
			{
				var xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(responseBody);
				return new ResponseContentParserXml(xmlDoc);
			}
			return default(ResponseContentParserXml);
		}

		public UploadedAttachmentInfo[] ParseGetAvailableAttachmentsResponse(HttpResponseData response)
		{
			using (StringReader reader = new StringReader(response.Response))
			{
				var serializer = new XmlSerializer(typeof(LegacyXml.UploadedAttachmentsXml));
				var pendingAttachments = (LegacyXml.UploadedAttachmentsXml)serializer.Deserialize(reader);

				// Returns null, not an empty array, when the deserialized document has no
				// attachment list.
				if (pendingAttachments != null && pendingAttachments.Attachments != null)
					return pendingAttachments.Attachments
					.Select(a => a.Info)
					.ToArray();
			}
			return null;
		}

		public ChunkInfoElement[] ParseGetChunksResponse(HttpResponseData response)
		{
			string chunkDataXml = response.Response;
			// An empty or null body returns null without invoking the serializer, unlike the
			// attachment parser above, which always deserializes.
			if (!string.IsNullOrEmpty(chunkDataXml))
			{
				using (StringReader reader = new StringReader(chunkDataXml))
				{
					var serializer = new XmlSerializer(typeof(LegacyXml.ChunkDataXml));
					var chunkData = (LegacyXml.ChunkDataXml)serializer.Deserialize(reader);

					if (chunkData != null && chunkData.Chunks != null)
						return chunkData.Chunks
							.Select(c => new ChunkInfoElement { Id = c.Id, Size = c.Size })
							.ToArray();
				}
			}
			return null;
		}
	}
}
