/*
 * Streams a JSON object into a TextWriter one field at a time. The constructor writes the opening
 * brace and an optional root object, and each Write call puts a comma before every field after the
 * first. Dispose writes the matching closing braces and flushes. The output is therefore complete
 * only once Dispose has run. String values pass through the sanitizer before they are encoded.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SelveNor.HttpHelpers;

internal sealed class ContentSerializerJson : IContentSerializer, IDisposable
{
    readonly TextWriter _writer;
    readonly string? finalizeSerialization;
    bool isDisposed;
    bool firstField = true;
    ITextSanitizer? sanitizer;

    /// <summary>
    /// With rootFieldName "data" the output starts {"data":{ and finalizeSerialization is }}, so
    /// later fields nest inside the root object; with no root it is { and }.
    /// </summary>
    public ContentSerializerJson(TextWriter writer, string? rootFieldName)
    {
        _writer = writer;
        _writer.Write("{");
        if (!string.IsNullOrEmpty(rootFieldName))
        {
            // The root field is written without touching firstField, so the first inner field
            // still gets no leading comma.
            WriteField(_writer, rootFieldName!, "{");
            finalizeSerialization = "}}";
        }
        else
        {
            finalizeSerialization = "}";
        }
    }

    /// <summary>
    /// One flag shared by all WriteField and WriteArray overloads, so commas come out right
    /// whichever overload writes first.
    /// </summary>
    private void WriteCommaBeforeField()
    {
        if (firstField)
        {
            firstField = false;
            return;
        }
        _writer.Write(",");
    }

    public void Dispose()
    {
        // The guard stops a second Dispose from appending more closing braces. The writer is only
        // flushed, not closed, and stays the caller's to dispose.
        if (!isDisposed)
        {
            isDisposed = true;
            _writer.Write(finalizeSerialization);
            _writer.Flush();
        }
    }

    static void WriteField(TextWriter writer, string fieldName, string serializedValue)
    {
        writer.Write(string.Format(CultureInfo.InvariantCulture, "\"{0}\":{1}", fieldName, serializedValue));
    }

    static void SerializeArrayField(TextWriter writer, string fieldName, IEnumerable<string>? values)
    {
        // A null list is written as JSON null; this branch is reached through the public static
        // string overload, since WriteArray skips null lists.
        string serializedValue = ((values == null) ? "null" : ToJson(values.ToArray()));
        WriteField(writer, fieldName, serializedValue);
    }

    public static string SerializeArrayField(string fieldName, IEnumerable<string>? values)
    {
        using StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture);
        SerializeArrayField(stringWriter, fieldName, values);
        return stringWriter.ToString();
    }

    static string ToJson(object value)
    {
        return ResponseContentParserJson.JsonSerialize(value);
    }

    public void WriteArray(string fieldName, string elementName, IEnumerable<string>? values)
    {
        if (values != null)
        {
            WriteCommaBeforeField();
            SerializeArrayField(_writer, fieldName, values);
        }
    }

    [DependencyInjection]
    public ITextSanitizer Sanitizer
    {
        get
        {
            // Falls back to NoTextSanitizer lazily when nothing was injected.
            return sanitizer ??= new NoTextSanitizer();
        }
        set
        {
            sanitizer = value;
        }
    }


    public void WriteField(string fieldName, string value, TextMode textMode)
    {
        // A null string leaves the field out entirely and uses no comma, unlike the int and bool
        // overloads, which always write.
        if (value != null)
        {
            WriteCommaBeforeField();
            string text = Sanitizer.Sanitize(value, textMode);
            WriteField(_writer, fieldName, ToJson(text)!);
        }
    }

    public void WriteField(string fieldName, int value)
    {
        WriteCommaBeforeField();
        WriteField(_writer, fieldName, ToJson(value)!);
    }

    public void WriteField(string fieldName, bool value)
    {
        WriteCommaBeforeField();
        WriteField(_writer, fieldName, ToJson(value)!);
    }
}
