// Stand-in for the Outlook object model: the enums and enum members 004 uses, with Outlook's values.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
    }

    public enum OlAttachmentType
    {
        olByValue = 1,
        olByReference = 4,
    }

    public enum OlBodyFormat
    {
        olFormatUnspecified = 0,
        olFormatPlain = 1,
        olFormatHTML = 2,
    }

    public enum OlMailRecipientType
    {
        olOriginator = 0,
        olTo = 1,
        olCC = 2,
        olBCC = 3,
    }

    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry = 0,
        olExchangeDistributionListAddressEntry = 1,
        olOutlookDistributionListAddressEntry = 11,
        olSmtpAddressEntry = 30,
    }

    public enum OlExchangeConnectionMode
    {
        olNoExchange = 0,
        olCachedConnectedFull = 700,
        olOnline = 800,
    }

    public enum OlExchangeStoreType
    {
        olPrimaryExchangeMailbox = 0,
        olNotExchange = 3,
    }

    public enum OlObjectClass
    {
        olApplication = 0,
        olAppointment = 26,
        olMail = 43,
        olPost = 45,
        olTask = 48,
        olMeetingRequest = 53,
    }

    public enum OlInspectorClose
    {
        olSave = 0,
        olDiscard = 1,
    }
}
