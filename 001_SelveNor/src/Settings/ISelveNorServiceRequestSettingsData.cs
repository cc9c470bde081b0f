using System;
using System.Collections.Generic;

namespace SelveNor.Settings
{
    /// <summary>
    /// describes injected userdata 
    /// </summary>
    public interface ISelveNorServiceRequestSettingsData
    {
        /// <summary>
        /// Gets or sets one-time API key used for server connection.
        /// </summary>
        string OnetimeApiKey {get;set; }

        /// <summary>
        /// Gets or sets persisted API key that should be saved in user options to use in future.
        /// </summary>
        string PersistedApiKey {get;set; }

        /// <summary>
        /// Gets effective API to use in next service request.
        /// </summary>
        string ResolvedApiKey { get; }

        ///<summary>
        ///re-converts relative path tou fully relative uri
        ///</summary>
        ///<param name="relativePath">valid uri relative path <c>service/uploader/</c></param>
        Uri GetUri(string relativePath);

        /// <summary>
        /// Gets or sets base URL that required for registry stored verification operations
        /// </summary>
        /// <value>registry stored base URL</value>
        /// <exception cref="ArgumentNullException">value is null</exception>
        string DefaultBaseUrl { get; set; }

        /// <summary>
        /// Gets base URL path as root relative storage to use in identification operations.
        /// </summary>
        string UrlFragment { get; }

        /// <summary>
        /// Gets User name key related to objects.
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Resolves minimum recipients count value if current service options restrict it
        /// and returns original value if it is valid.
        /// </summary>
        /// <returns>
        /// True is returned, since <see cref="RequireAtLeastOneValidRecipient"/> should be applyed.
        /// False is returned otherwise, and original options should be used instead.
        /// </returns>
        /// <remarks>
        /// Non-negative minimum recipients count mode is required since it restrict automatic attachment upload behavior.
        /// This mode is not applicable for sending operations and manual uploads.
        /// This would allow Servers with enum restriction e.g. to prevent send mail into incoming only addressed.
        /// </remarks>
        bool ResolveValidateRecipients();

        /// <summary>
        /// Returns list of email addresses properly validated by assigned server options.
        /// </summary>
        /// <param name="emailAddresses">Email address list that should be proccessed.</param>
        /// <remarks>
        /// Original addresss are not checked but can only partially transfered to the result.
        /// All other servers are supposed to provide complete lists of original or transformed addressess to the result.
        /// Empty array can be returned in some cases, but no null references are supposed to return.
        /// No exceptions is supposed to return in service provider method call.
        /// </remarks>
        IEnumerable<string> ValidateEmailAddresses(IEnumerable<string> emailAddresses);

        ///<summary>
        /// Gets a value indicating whether service currently applies settings from sttting
        ///</summary>
        bool IsNotUpdateable { get; }
    }
}
