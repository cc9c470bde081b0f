/*
 * Pairs a format-string identifier with fallback text; each static property builds a fresh value
 * on every access, for file name with size, file name with folder, and attachment separators.
 */
namespace SelveNor
{
    public struct FormatString
    {
        public string DefaultValue { get; set; }
        public string Id { get; set; }

        public static FormatString FileNameAndSize => new FormatString { DefaultValue = "{0} ({1})", Id = "FileNameAndSize"};
        
        public static FormatString FileNameAndFolder => new FormatString {DefaultValue = "{0} ({1})", Id = "FileNameAndFolder"};

        public static FormatString AttachmentSeparator => new FormatString { DefaultValue = ", ", Id = "AttachmentSeparator" };

    }
}
