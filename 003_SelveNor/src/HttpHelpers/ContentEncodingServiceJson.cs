/*
 * The JSON form of the content encoding service. It moves raw response text to and from streams,
 * builds request bodies through ContentSerializerJson, and turns server replies into attachment
 * and chunk lists through ResponseContentParserJson. Parsing is lenient: a missing or malformed
 * number becomes zero. Entries with no id, or with no positive size, are dropped rather than
 * raising errors.
 */
using SelveNor.Fta;
using System.Globalization;

namespace SelveNor.HttpHelpers;

public class ContentEncodingServiceJson : IContentEncodingService
{
    public string RequestContentType => "application/json";
    public string AttachmentServiceRelativeUrlData => "attachments.json";

    /// <summary>
    /// Reads the whole stream as text; disposing the reader also closes the stream the caller
    /// passed in.
    /// </summary>
    public HttpResponseData Load(Stream stream)
    {
        using StreamReader streamReader = new StreamReader(stream);
        return new HttpResponseData { ContentType = RequestContentType, Response = streamReader.ReadToEnd() };
    }

    /// <summary>
    /// Disposing the writer flushes the text and closes the caller's stream, so the stream can't be
    /// used afterward.
    /// </summary>
    public void Save(Stream stream, HttpResponseData content)
    {
        using StreamWriter streamWriter = new StreamWriter(stream);
        streamWriter.Write(content.Response);
    }

    public string CreateContentArray(string rootElementName, string elementName, string[] values)
    {
        // Wraps the single serialized array field in braces, so rootElementName "ids" gives
        // {"ids":<serialized values>}, or {"ids":null} when values is null.
        return "{" + ContentSerializerJson.SerializeArrayField(rootElementName, values) + "}";
    }

    public IContentSerializer CreateContentSerializer(string rootElementName, System.IO.TextWriter writer)
    {
        ContentSerializerJson serializer = new ContentSerializerJson(writer, rootElementName);
        // The new serializer is handed to Buildup; its Sanitizer property is marked for dependency
        // injection and falls back to NoTextSanitizer when nothing is set.
        ClassFactory.Instance.Buildup(serializer, false);
        return serializer;
    }

    public IResponseContentParser CreateParser(HttpResponseData response)
    {
        return CreateJsonParser(response);
    }

    static ResponseContentParserJson CreateJsonParser(HttpResponseData response)
    {
        return new ResponseContentParserJson(response.Response);
    }

    static long ParseLong(string? value)
    {
        // NumberStyles.None accepts only plain digits, so "1024" gives 1024 while "-5", " 12",
        // "1,000" or a value past long's range all give 0.
        if (value != null && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long num))
            return num;

        return 0L;
    }

    public UploadedAttachmentInfo[] ParseGetAvailableAttachmentsResponse(HttpResponseData response)
    {
        return CreateJsonParser(response).SelectNodes("attachments", "").Select(delegate (IResponseContentParser p)
        {
            return new UploadedAttachmentInfo
            {
                Id = p.GetData("id"),
                Checksum = p.GetData("checksum"),
                ContentType = p.GetData("content_type"),
                Crc32 = p.GetData("crc32"),
                FileName = p.GetData("filename"),
                Size = ParseLong(p.GetData("size"))
            };
        }).Where(delegate (UploadedAttachmentInfo p)
        {
            // Entries without an id are dropped, including those whose id field was missing.
            return !string.IsNullOrEmpty(p.Id);
        }).ToArray();
    }

    public ChunkInfoElement[] ParseGetChunksResponse(HttpResponseData response)
    {
        return CreateJsonParser(response).SelectNodes("chunks", "").Select(delegate (IResponseContentParser p)
        {
            return new ChunkInfoElement
            {
                Id = (int)ParseLong(p.GetData("id")),
                Size = ParseLong(p.GetData("size"))
            };
        }).Where(delegate (ChunkInfoElement p)
        {
            // Chunks whose size is zero, missing or unparsable are dropped, since all of these
            // parse to 0.
            return p.Size > 0;
        }).ToArray();
    }

    public T? Deserialize<T>(string value)
    {
        return ResponseContentParserJson.JsonDeserialize<T>(value);
    }
}
