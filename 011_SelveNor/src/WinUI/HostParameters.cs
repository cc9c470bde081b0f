namespace SelveNor.WinUI
{
    /// <summary>
    /// Parameters of the program that hosts the forms. The host sets them at its start (an Office
    /// add-in sets the Office major version it runs in); left unset, there is no Office host.
    /// </summary>
    public static class HostParameters
    {
        /// <summary>Gets or sets the major version of the hosting MS Office; None when not hosted by Office.</summary>
        public static MsOfficeVersion MsOfficeHostMajorVersion { get; set; }
    }
}
