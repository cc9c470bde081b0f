namespace SelveNor.WinUI
{
    /// <summary>Defines which version of MS Office/Outlook is running.</summary>
    public enum MsOfficeVersion
    {
        /// <summary>No MS Office version can be detected.</summary>
        None = 0,

        /// <summary>MS Office/Outlook version 2013.</summary>
        Office2013 = 15,

        /// <summary>MS Office/Outlook version 2010.</summary>
        Office2010 = 14,

        /// <summary>MS Office/Outlook version 2007.</summary>
        Office2007 = 12,

        /// <summary>MS Office/Outlook version 2003.</summary>
        Office2003 = 11,

        /// <summary>MS Office/Outlook version 2002.</summary>
        Office2002 = 10,

        /// <summary>MS Office/Outlook version 2000.</summary>
        Office2000 = 9,

        // Other spellings of the same versions, used by the skins (012).
        No = None,
        MsOffice90 = Office2000,
        MsOffice100 = Office2002,
        MsOffice110 = Office2003,
        MsOffice120 = Office2007,
        MsOffice140 = Office2010,
        Office12 = Office2007,
        Office14 = Office2010,
        Office15 = Office2013
    }
}
