/*
 * Decides from the recipients' domains whether auto-upload is allowed. A quick result from the
 * settings alone skips the recipient lookup. Otherwise include and exclude domain rules are
 * checked against each recipient domain. When either rule mentions the Exchange marker, Exchange
 * recipients are reported under that marker so the rules can match them.
 */
using SelveNor.OutlookModel;
using SelveNor.Settings;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SelveNor.ActiveItemProcessing
{
    internal class AutoUploadRecipientRules
    {
        private const string DOMAINID_EXCHANGE = "EX";
        
        public SharedSettings Settings { get; }

        public AutoUploadRecipientRules(SharedSettings settings)
        {
            Settings = settings;
        }

        public bool AllowAutoUploadBasedOnRecipients(object itemObj)
        {
            var quickResult = AutoUploadRecipientRulesCore.AllowAutoUpload(Settings);
            if (quickResult.HasValue)
                return quickResult.Value;

            var includeChecker = new RuleChecker(Settings.AutoUploadRuleIncludeDomains);
            var excludeChecker = new RuleChecker(Settings.AutoUploadRuleExcludeDomains);

            bool detectExchange = includeChecker.HasMatch(DOMAINID_EXCHANGE) || excludeChecker.HasMatch(DOMAINID_EXCHANGE);
            var recipientDomains = GetRecipientDomains(itemObj, detectExchange ? DOMAINID_EXCHANGE : null);
            return AutoUploadRecipientRulesCore.AllowAutoUploadBasedOnRecipients(Settings, recipientDomains, includeChecker, excludeChecker);
        }

        private static IEnumerable<string> GetRecipientDomains(object itemObj, string overrideExchangeDomain)
        {
            var processor = new SmtpExchangeAwareAddressProcessor();
            processor.SubstituteExchangeAddresses = overrideExchangeDomain;
            foreach (var pair in processor.GetRecipients(itemObj, true))
            {
                foreach (string address in processor.GetAddresses(pair.Key))
                {
                    if (!string.IsNullOrEmpty(address))
                    {
                        int atIndex = address.IndexOf('@');
                        yield return atIndex >= 0 && atIndex < address.Length - 1
                            ? address.Substring(atIndex + 1)
                            : address;
                    }
                }
            }
        }
    }
}
