using System.Xml.Serialization;
using SelveNor.Wcf;


// ReSharper disable InconsistentNaming

namespace SelveNor.Settings
{
    /// <summary>
    /// XmlEnum without a name serializes the member name, so renaming a member breaks stored
    /// settings.
    /// </summary>
    public enum InjectTextPosition
    {
        [XmlEnum]
        EndOfBody,
        [XmlEnum]
        StartOfBody,
        [XmlEnum]
        AfterSignature,
        [XmlEnum]
        BeforeSignature,
        // Names the other parts use for these values. 004's OutlookHtmlBlockInjector tells Top/Bottom (found next to
        // the signature) from StartOfBody/EndOfBody, so they must not share values: Bottom puts the links before the
        // signature (where the marker goes), Top after it, above the quoted reply.
        Top = AfterSignature,
        Bottom = BeforeSignature,
        AtBegin = StartOfBody,
        AtEnd = EndOfBody,
    }
}
