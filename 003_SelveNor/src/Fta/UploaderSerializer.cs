/*
 * Fetches relative URIs through the shared uploader and turns the response text into typed objects
 * with the uploader's content encoder. Both public fetch methods go through DeserializeInnerAsync,
 * which reads the response body and hands it to Deserialize.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SelveNor.Fta.LegacyXml;

namespace SelveNor.Fta
{
    public class UploaderSerializer
    {
        private readonly Uploader _uploader;

        public UploaderSerializer(Uploader uploader)
        {
            _uploader = uploader;
        }

        private async Task<T> DeserializeInnerAsync<T>(string relUri)
        {
            using var reader = new StringReader((await _uploader.ReadResponseAsync(relUri, false)).Response);
            return Deserialize<T>(reader.ReadToEnd());
        }

        public Task<XmlMessageInfoArray> GetMessagesAsync(MessageRequestFilter filter)
        {
            var sb = new StringBuilder("messages/inbox");
            // With no filter value the plain inbox path is requested; otherwise the filter's query
            // string follows a '?'.
            if (filter.HasValue)
            {
                sb.Append('?');
                sb.Append(filter.RequestQueryString);
            }

            return DeserializeInnerAsync<XmlMessageInfoArray>(sb.ToString());
        }

        /// <summary>
        /// A null envelope yields null rather than throwing.
        /// </summary>
        public async Task<XmlMessage?> GetMessageAsync(string id) =>
            (await DeserializeInnerAsync<XmlMessageEnvelope>("message/" + id))?.Message;

        public T Deserialize<T>(string response)
        {
#pragma warning disable CS8603 // Possible null reference return.
            return _uploader.ContentEncoder.Deserialize<T>(response);
#pragma warning restore CS8603 // Possible null reference return.
        }
    }
}
