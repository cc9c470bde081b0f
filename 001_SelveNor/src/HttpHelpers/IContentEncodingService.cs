/*
 * Contracts for the format layer between HTTP calls and typed data. The service encodes request
 * bodies, turns responses into parsers, attachment or chunk arrays, and loads or saves
 * HttpResponseData; the disposable serializer writes named request fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelveNor.Fta;

namespace SelveNor.HttpHelpers
{
    ///<summary>
    ///describes service that encodes request content and parses response content
    ///</summary>
    public interface IContentEncodingService
    {
        string RequestContentType { get; }

        string CreateContentArray(string rootElementName, string elementName, string[] values);

        /// <summary>
        /// HttpResponseReader calls this on error bodies, then reads error/code and ReadErrors from
        /// the parser it returns.
        /// </summary>
        IResponseContentParser CreateParser(HttpResponseData response);

        IContentSerializer CreateContentSerializer(string rootElementName, TextWriter writer);

        string AttachmentServiceRelativeUrlData { get; }

        UploadedAttachmentInfo[] ParseGetAvailableAttachmentsResponse(HttpResponseData response);

        ChunkInfoElement[] ParseGetChunksResponse(HttpResponseData response);

        HttpResponseData Load(Stream stream);

        void Save(Stream stream, HttpResponseData content);

        T Deserialize<T>(string value);
    }

    ///<summary>
    ///describes writer of request content fields
    ///</summary>
    public interface IContentSerializer : IDisposable
    {
        void WriteField(string fieldName, bool value);

        /// <summary>
        /// The text mode selects plain-text or HTML handling of the value.
        /// </summary>
        void WriteField(string fieldName, string value, TextMode textMode);

        void WriteArray(string fieldName, string elementName, IEnumerable<string> values);

        void WriteField(string fieldName, int value);
    }
}
