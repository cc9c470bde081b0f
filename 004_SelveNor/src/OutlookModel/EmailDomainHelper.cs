using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelveNor.OutlookModel
{
    /// <summary>
    /// Helper class for working with email domains.
    /// </summary>
    internal static class EmailDomainHelper
    {
        /// <summary>
        /// Extracts the domain part from an email address.
        /// </summary>
        /// <param name="email">The email address to extract the domain from.</param>
        /// <returns>The domain part of the email address, or an empty string if the email is invalid.</returns>
        public static string ExtractDomainFromEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            {
                return string.Empty;
            }

            var domainPart = email.Split('@').Last();
            return domainPart.ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lock object for thread-safe access to the shared email domains collection.
        /// </summary>
        private static readonly object _checkEmailDomainLock = new object();

        /// <summary>
        /// Default common shared email domains that should be checked against.
        /// </summary>
        private static readonly string[] DefaultCommonSharedEmailDomains = new[]
        {
            "gmail.com", "outlook.com", "hotmail.com", "yahoo.com", "icloud.com",
            "proton.me", "protonmail.com", "zoho.com", "fastmail.com", "hey.com",

            "gmx.com",
            "rogers.com", "shaw.ca", "telus.net", "bell.net", "comcast.net",
            "verizon.net", "att.net", "cox.net", "btinternet.com", "virginmedia.com",
            "sky.com", "orange.fr", "wanadoo.fr", "t-online.de", "web.de",
            "gmx.de", "bigpond.com", "bigpond.net.au", "optusnet.com.au", "iinet.net.au",
            "internode.on.net", "dodo.com.au", "tpg.com.au", "westnet.com.au", "xtra.co.nz",
            "slingshot.co.nz", "orcon.net.nz", "vodafone.co.nz", "spark.co.nz", "clear.net.nz"
        };

        /// <summary>
        /// Gets or initializes the collection of common shared email domains.
        /// </summary>
        private static HashSet<string> _checkEmailDomains;
        private static HashSet<string> CommonSharedEmailDomains => GetCheckEmailDomains();

        /// <summary>
        /// Lazily creates the set without locking, so it must only be called while holding
        /// _checkEmailDomainLock.
        /// </summary>
        private static HashSet<string> GetCheckEmailDomains()
        {
            if (_checkEmailDomains == null)
            {
                // OrdinalIgnoreCase makes "Gmail.COM" match "gmail.com".
                _checkEmailDomains = new HashSet<string>(DefaultCommonSharedEmailDomains, StringComparer.OrdinalIgnoreCase);
            }
            return _checkEmailDomains;
        }

        /// <summary>
        /// Resets the shared email domains collection to default values for testing purposes.
        /// </summary>
        internal static void ResetSharedEmailDomainsForTesting()
        {
            lock (_checkEmailDomainLock)
            {
                // The next access rebuilds the set from the defaults, which drops any custom
                // domains.
                _checkEmailDomains = null;
            }
        }

        /// <summary>
        /// Added custom shared email domains to the collection.
        /// </summary>
        /// <param name="customDomains"></param>
        public static void AddCustomSharedEmailDomains(IEnumerable<string> customDomains)
        {
            lock (_checkEmailDomainLock)
            {
                // Makes sure the defaults exist first, so custom domains are added alongside them
                // rather than replacing them.
                GetCheckEmailDomains();

                if (customDomains != null)
                {
                    foreach (var c in customDomains)
                    {
                        // Blank entries are skipped and the rest are trimmed. The HashSet ignores
                        // duplicates.
                        if (!string.IsNullOrWhiteSpace(c))
                        {
                            _checkEmailDomains.Add(c.Trim());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines if an email domain is likely a shared/free email provider.
        /// </summary>
        /// <param name="domain">The domain to check.</param>
        /// <returns>True if the domain is known to be a shared email provider, false otherwise.</returns>
        public static bool IsLikelySharedEmailDomain(string domain)
        {
            // Matching is exact, with no trimming and no subdomain matching, so "mail.gmail.com"
            // returns false.
            if (string.IsNullOrEmpty(domain))
                return false;

            lock (_checkEmailDomainLock)
            {
                // Locked because AddCustomSharedEmailDomains may change the set at the same time.
                return CommonSharedEmailDomains.Contains(domain);
            }
        }
    }
}
