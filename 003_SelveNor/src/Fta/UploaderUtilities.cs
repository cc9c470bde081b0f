/*
 * Turns an attachment response into an UploadedAttachmentInfo by reading named fields from the
 * encoder's parser and converting the text to bools and numbers. Also maps file names to MIME
 * types through a lazily created database.
 */
using System;
using System.Globalization;
using System.IO;
using SelveNor.HttpHelpers;

namespace SelveNor.Fta
{
    internal static class UploaderUtilities
    {
        private static IMimeDatabase? mimeDatabase;

        /// <summary>
        /// Accepts 'true' or 'false' in any letter case and the numbers 0 and 1; anything else,
        /// including blank text or '2', gives null.
        /// </summary>
        private static bool? ParseBool(string source)
        {
            if (!string.IsNullOrWhiteSpace(source))
            {
                switch (source.ToUpperInvariant())
                {
                    case "TRUE":
                        return true;
                    case "FALSE":
                        return false;
                }

                var number = ParseLongInternal(source);
                if (number != null)
                {
                    switch (number)
                    {
                        case 0:
                            return false;
                        case 1:
                            return true;
                    }
                }
            }

            return null;
        }

        private static long? ParseLong(string? source)
        {
            if (!string.IsNullOrEmpty(source))
            {
                return ParseLongInternal(source!);
            }

            return null;
        }

        private static long? ParseLongInternal(string source)
        {
            // NumberStyles.None rejects signs, spaces and separators, so '-1', ' 5' or '1,000'
            // give null.
            if (long.TryParse(source, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                return number;
            }
            return null;
        }

        public static string GetMimeType(string? @alias)
        {
            if (string.IsNullOrEmpty(@alias))
            {
                return "";
            }

            // Created on first use and kept for later calls. If creation leaves it null, or the
            // extension is unknown, the octet-stream type is returned.
            if (mimeDatabase == null)
            {
                ClassFactory.Create(out mimeDatabase);
            }
            return mimeDatabase?.GetMimeTypeByExtension(Path.GetExtension(@alias)) ?? "application/octet-stream";
        }

        public static UploadedAttachmentInfo ReadResponseAttachmentInfo(IContentEncodingService contentEncodingService,
            HttpResponseData data)
        {
            var parser = contentEncodingService.CreateParser(data);
            var contentBlocked = parser.GetData("attachment/content_blocked_message");
            // Infection state is reported only when av_scanned parses as true; otherwise it stays
            // null whatever av_infected says.
            var isInfected = ParseBool(parser.GetData("attachment/av_scanned")) == true
                ? ParseBool(parser.GetData("attachment/av_infected"))
                : null;

            // A missing or unparsable size becomes 0, while the other flags stay null when absent.
            return new UploadedAttachmentInfo
            {
                Id = parser.GetData("attachment/id"),
                Checksum = parser.GetData("attachment/checksum"),
                ContentType = parser.GetData("attachment/content_type"),
                Crc32 = parser.GetData("attachment/crc32"),
                FileName = parser.GetData("attachment/filename"),
                Size = ParseLong(parser.GetData("attachment/size")) ?? 0,
                IsAssembled = ParseBool(parser.GetData("attachment/assembled")),
                IsInfected = isInfected,
                IsAvailable = ParseBool(parser.GetData("attachment/available")),
                IsProcessed = ParseBool(parser.GetData("attachment/processed")),
                ScanInfoMessage = contentBlocked
            };
        }
    }
}
