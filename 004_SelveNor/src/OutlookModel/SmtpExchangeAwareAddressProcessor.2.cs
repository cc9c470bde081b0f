/*
 * Resolves recipient addresses. When SubstituteExchangeAddresses holds text, an entry of type "EX"
 * yields only that one string in place of the base class result; every other entry goes to the
 * base lookup.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.OutlookModel
{
    internal class SmtpExchangeAwareAddressProcessor : SmtpAddressProcessor
    {
        public string SubstituteExchangeAddresses { get; set; }

        protected override IEnumerable<string> GetAddresses(AddressEntry addressEntry, Recipient r)
        {
            if (!string.IsNullOrEmpty(this.SubstituteExchangeAddresses) && addressEntry.Type == "EX")
            {
                return new[] {this.SubstituteExchangeAddresses};
            }
            return base.GetAddresses(addressEntry, r);
        }
    }
}
