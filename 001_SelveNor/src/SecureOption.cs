namespace SelveNor
{
    /// <summary>
    /// Describes secure options for upload LiquidMessage in SelveNor object.
    /// </summary>
    /// <remarks>
    /// As this implementation based on old Web Access code release,
    /// code based values quartet is used for option value. 
    /// These values are represented in XML and stores in js settings config.
    /// </remarks>
    public enum SecureOption
    {
        /// <summary>
        /// Upload to public folder, restricted by an ACL containing “EVE, OWNER”.
        /// </summary>
        Anyone = 0,

        /// <summary>
        /// Upload to public folder, restricted by an ACL containing “EVE, OWNER, AUTH”.
        /// </summary>
        AnyAuthenticated = 1,

        /// <summary>
        /// Upload to secure folder, restricted by an ACL containing “EVE, OWNER, recipients”
        /// </summary>
        SpecifiedAndLocal = 2,

        /// <summary>
        /// Upload to secure folder, restricted by an ACL containing “recipients”
        /// </summary>
        SpecifiedOnly = 3,

        /// <summary>
        /// Upload to public folder, restricted by an ACL containing “EVE, OWNER, recipients, /Domain_X/Group_Y/username”
        /// </summary>
        SpecifiedAndDomainUsers = 4,
        // Names the other parts use for these values
        LinkAllowForward = Anyone,
        Guests = Anyone,
        AnyoneWithAuthentication = AnyAuthenticated,
        LimitedAnyoneWithoutAuthentication = AnyAuthenticated,
        AnyOneMightNotAuthenticate = AnyAuthenticated,
        RequireUserAccount = AnyAuthenticated,
        SpecifiedRecipientsAndLocal = SpecifiedAndLocal,
        OnlySpecifiedWithAuthentication = SpecifiedAndLocal,
        TryDomainAccess = SpecifiedAndLocal,
        SpecifiedRecipientsOnly = SpecifiedOnly,
        OnlySpecified = SpecifiedOnly,
        Selected = SpecifiedOnly,
        SpecifiedRecipientsAndDomains = SpecifiedAndDomainUsers,
        LocalDomain = SpecifiedAndDomainUsers,
        DomainAccessOnly = SpecifiedAndDomainUsers,
    }
}
