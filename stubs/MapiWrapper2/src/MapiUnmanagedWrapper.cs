// Stand-in for the MapiWrapper2 library (a native MAPI helper, not to be had): GetMyAddresses expands the address
// entry behind a MAPI object into (type, address) pairs, nested distribution lists included. Built into
// Outlook.StandIn (stubs/Outlook), since it works on that object model.
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace MapiWrapper2
{
    public class MapiUnmanagedWrapper
    {
        private const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <returns>type0, address0, type1, address1, ...; empty when mapiObject is no address entry.</returns>
        public string[] GetMyAddresses(NameSpace session, object mapiObject)
        {
            var result = new List<string>();
            if (mapiObject is AddressEntry entry)
            {
                Collect(entry, result, new HashSet<AddressEntry>());
            }
            return result.ToArray();
        }

        private static void Collect(AddressEntry entry, List<string> result, HashSet<AddressEntry> seen)
        {
            if (!seen.Add(entry))
            {
                return;
            }
            if (!entry.IsDistributionList)
            {
                // An Exchange member is given by its SMTP address when it has one.
                var smtp = entry.Type == "EX" ? entry.PropertyAccessor.Find(PR_SMTP_ADDRESS) as string : null;
                result.Add(smtp != null ? "SMTP" : entry.Type);
                result.Add(smtp ?? entry.Address);
                return;
            }
            foreach (var member in entry.MemberList)
            {
                Collect(member, result, seen);
            }
        }
    }
}
