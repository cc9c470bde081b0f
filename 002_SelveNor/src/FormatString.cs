/*
 * Pairs a resource identifier with a fallback format pattern. Each static property builds a new
 * value on every read, so changing a returned copy never affects later reads.
 */
using System;

namespace SelveNor
{
	[Serializable]
	public struct FormatString
	{
		public string DefaultValue
		{
			get;
			set;
		}

		public string Id
		{
			get;
			set;
		}

	    public static FormatString FileNameAndSize
		{
			get { return new FormatString {DefaultValue = "{0} ({1})", Id = "FileNameAndSize"}; }
		}

	    public static FormatString FileNameAndFolder
		{
			get { return new FormatString {DefaultValue = "{0} ({1})", Id = "FileNameAndFolder"}; }
		}

	    public static FormatString AttachmentSeparator
		{
			get { return new FormatString {DefaultValue = ", ", Id = "AttachmentSeparator"}; }
		}
	}
}
