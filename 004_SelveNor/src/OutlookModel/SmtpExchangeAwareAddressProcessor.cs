/*
 * Resolves recipient addresses as SmtpAddressProcessor does, except that an Exchange-type entry
 * ("EX") yields only the single SubstituteExchangeAddresses string whenever that is non-empty,
 * skipping the base lookup.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.OutlookModel
{
    class SmtpExchangeAwareAddressProcessor : SmtpAddressProcessor
    {
        public string SubstituteExchangeAddresses { get; set; }

        protected override IEnumerable<string> GetAddresses(AddressEntry addressEntry, Recipient r)
        {
            if (!string.IsNullOrEmpty(SubstituteExchangeAddresses) && addressEntry.Type == @"EX")
                return new[] {SubstituteExchangeAddresses};
            return base.GetAddresses(addressEntry, r);
        }
    }
}
