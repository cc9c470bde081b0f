// Stand-in for Outlook's COM collections (Accounts, Stores, Explorers, Inspectors, SyncObjects, Recipients,
// Attachments): a list with Count and a 1-based indexer, as Outlook numbers its collections.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public abstract class OutlookCollection<T> : IEnumerable where T : class
    {
        internal readonly List<T> List = new List<T>();

        public int Count => List.Count;

        public T this[int index] => List[index - 1];

        public IEnumerator GetEnumerator() => List.ToArray().GetEnumerator();
    }

    public class Accounts : OutlookCollection<Account> { }

    public class Stores : OutlookCollection<Store> { }

    public class SyncObjects : OutlookCollection<SyncObject> { }
}
