using System;
using System.Collections.Generic;
using SelveNor.Settings;

namespace SelveNor.ActiveItemProcessing
{
    /// <summary>
    /// Decides whether attachments upload automatically, using the recipients' domains and the
    /// include and exclude domain rules in SharedSettings.
    /// </summary>
    internal static class AutoUploadRecipientRulesCore
    {
        private const bool MODE_DEFAULT_ALLOW_EMPTY = true;

        /// <summary>
        /// Returns true for any mode other than AllowAlways and DisableAlways. Returns null for
        /// those two modes and when settings is null.
        /// </summary>
        internal static bool? AllowAutoUpload(SharedSettings settings)
        {
            if (settings != null)
            {
                AutoUploadRuleMode ruleMode = settings.AutoUploadRuleMode;
                if (ruleMode != AutoUploadRuleMode.AllowAlways && ruleMode != AutoUploadRuleMode.DisableAlways)
                {
                    return MODE_DEFAULT_ALLOW_EMPTY;
                }
            }

            return null;
        }

        internal static bool AllowAutoUploadBasedOnRecipients(SharedSettings settings, IEnumerable<string> allDomains)
        {
            RuleChecker allowedDomains = new RuleChecker(settings?.AutoUploadRuleIncludeDomains);
            RuleChecker blockedDomains = new RuleChecker(settings?.AutoUploadRuleExcludeDomains);
            return AllowAutoUploadBasedOnRecipients(settings, allDomains, allowedDomains, blockedDomains);
        }

        /// <summary>
        /// Domain rules are evaluated only under AllowAlways and DisableAlways, and those two modes
        /// only decide the result for an empty recipient list. Any other mode returns true at once.
        /// A null settings keeps the default of true and goes on to the rules.
        /// </summary>
        internal static bool AllowAutoUploadBasedOnRecipients(SharedSettings settings, IEnumerable<string> allDomains, RuleChecker positiveRules, RuleChecker negativeRules)
        {
            bool defaultValue = MODE_DEFAULT_ALLOW_EMPTY;
            if (settings != null)
            {
                switch (settings.AutoUploadRuleMode)
                {
                    case AutoUploadRuleMode.AllowAlways:
                        defaultValue = true;
                        break;
                    case AutoUploadRuleMode.DisableAlways:
                        defaultValue = false;
                        break;
                    default:
                        return defaultValue;
                }
            }

            bool hasIncludeRules = positiveRules.HasRules;
            bool hasExcludeRules = negativeRules.HasRules;

            if (!hasIncludeRules && !hasExcludeRules)
            {
                // There are no rules. Continue to upload.
                return true;
            }

            // Domains that differ only in case collapse into one entry. A null list is treated as
            // empty.
            HashSet<string> uniqueDomains = new HashSet<string>(allDomains ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (uniqueDomains.Count == 0)
            {
                // With no recipients the result is true under AllowAlways and false under
                // DisableAlways.
                return defaultValue;
            }

            // This is true only for a literal "*" rule, because wildcard and absolute rules are
            // compared against the text "*".
            bool hasValidInclude = !hasIncludeRules || positiveRules.HasMatch("*");
            // Example: an exclude rule of "*.example.com" with recipients example.com and
            // other.org allows upload, because other.org is not excluded.
            if (hasExcludeRules && hasValidInclude)
            {
                foreach (string domain in uniqueDomains)
                {
                    if (!negativeRules.HasMatch(domain))
                    {
                        // Exclude rule does not match, allow upload.
                        return true;
                    }
                }

                // All domains are blocked
                return false;
            }

            // True if any single domain matches any exclude rule.
            bool hasBlockAntyhing = negativeRules.HasMatch(uniqueDomains);

            // Upload needs at least one domain matching an include rule and no domain matching an
            // exclude rule. For example, include example.com with recipients example.com and
            // other.org allows upload unless other.org is excluded.
            if (hasIncludeRules)
            {
                // Check for whitelisting
                return positiveRules.HasMatch(uniqueDomains) && !hasBlockAntyhing;
            }

            if (negativeRules.HasMatch("*"))
            {
                return false;
            }

            return !hasBlockAntyhing;
        }
    }

    /// <summary>
    /// Value type wrapping a rule array. The default struct and a null array both behave as having
    /// no rules.
    /// </summary>
    internal struct RuleChecker
    {
        private readonly string[] _domainRules;

        /// <summary>
        /// Check match with rule pattern of based upon a comma seperated list of both absolute domains such as domain.com and wildcard domains *.domain.com or just *.
        /// </summary>
        /// <param name="domainRule">Rule pattern</param>
        /// <param name="domain">Domain name</param>
        private static bool IsRuleMatch(string domainRule, string domain)
        {
            // Rule entries must not be null, because a null entry reaches StartsWith and throws.
            // Rules are compared as given, without trimming.
            if (domainRule == "*")
            {
                // allow always
                return true;
            }

            // "*.example.com" matches example.com and mail.example.com but not badexample.com,
            // because the suffix test includes the dot.
            if (domainRule.StartsWith("*.", StringComparison.OrdinalIgnoreCase))
            {
                string wildCard = domainRule.Substring(2);
                return string.Equals(wildCard, domain, StringComparison.OrdinalIgnoreCase) || domain.EndsWith("." + wildCard, StringComparison.OrdinalIgnoreCase);
            }

            // absolute
            return string.Equals(domainRule, domain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Check match with rule pattern of based upon a comma seperated list of both absolute domains such as domain.com and wildcard domains *.domain.com or just *.
        /// </summary>
        /// <param name="domainRule">Rule pattern</param>
        /// <param name="existingDomains">Domains, logical OR of detected domains.</param>
        private static bool IsRuleMatch(string domainRule, IEnumerable<string> existingDomains)
        {
            foreach (string domain in existingDomains)
            {
                if (IsRuleMatch(domainRule, domain))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Create a rule solver
        /// </summary>
        /// <param name="domains">Rules as an array of string, can be both absolute domains such as domain.com and wildcard domains *.domain.com or just *</param>
        public RuleChecker(string[] domains)
        {
            // The array is kept by reference, so later changes to it change the rules.
            _domainRules = domains;
        }

        /// <summary>
        /// True if any host rules were declared in the constructor.
        /// </summary>
        public bool HasRules => _domainRules != null && _domainRules.Length > 0;

        /// <summary>
        /// Returns true based upon a logical OR operator between multiple domains and all hostRules in the constructor.
        /// </summary>
        /// <param name="domains">Logical OR of detected domains to check, absolute values only</param>
        /// <returns>True if any host rule declared in the constructor pattern match any entry in detected domains.</returns>
        public bool HasMatch(IEnumerable<string> domains)
        {
            if (_domainRules != null)
            {
                foreach (string rule in _domainRules)
                {
                    if (IsRuleMatch(rule, domains))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if the argument domain match any known rule declared in the constructor.
        /// </summary>
        /// <param name="domain">Known domain, absolute domain value only.</param>
        /// <returns>True if the argument domain match any known rule declared in the constructor.</returns>
        public bool HasMatch(string domain)
        {
            if (_domainRules != null)
            {
                foreach (string rule in _domainRules)
                {
                    if (IsRuleMatch(rule, domain))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
