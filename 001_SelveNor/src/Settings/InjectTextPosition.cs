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
        // Names the other parts use for these values
        Top = StartOfBody,
        Bottom = EndOfBody,
        AtBegin = StartOfBody,
        AtEnd = EndOfBody,
    }
}
