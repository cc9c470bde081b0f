// Stand-in for Outlook's PropertyAccessor: MAPI properties by schema name ("http://schemas.microsoft.com/mapi/...").
// Values set are stored; some are read from the owning object (an attachment's data, an address's SMTP address);
// an absent property fails with MAPI_E_NOT_FOUND as in Outlook.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class PropertyAccessor
    {
        internal const string ProptagPrefix = "http://schemas.microsoft.com/mapi/proptag/";
        private const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F);

        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Func<string, object> read;
        private readonly Func<string, object, bool> write;

        /// <param name="read">Owner's value for a property that was not set, or null.</param>
        /// <param name="write">Takes a write itself when it returns true; otherwise the value is stored here.</param>
        internal PropertyAccessor(Func<string, object> read = null, Func<string, object, bool> write = null)
        {
            this.read = read;
            this.write = write;
        }

        public object GetProperty(string SchemaName) => Find(SchemaName) ?? throw NotFound(SchemaName);

        public void SetProperty(string SchemaName, object Value)
        {
            if (write?.Invoke(SchemaName, Value) != true)
            {
                values[SchemaName] = Value;
            }
        }

        public void DeleteProperty(string SchemaName)
        {
            if (!values.Remove(SchemaName))
            {
                throw NotFound(SchemaName);
            }
        }

        public string BinaryToString(object Value) => BitConverter.ToString((byte[])Value).Replace("-", "");

        internal object Find(string schemaName) => values.TryGetValue(schemaName, out var value) ? value : read?.Invoke(schemaName);

        internal static bool IsTag(string schemaName, string tag) => string.Equals(schemaName, ProptagPrefix + tag, StringComparison.OrdinalIgnoreCase);

        private static COMException NotFound(string schemaName) => new COMException("The property \"" + schemaName + "\" is unknown or cannot be found.", MAPI_E_NOT_FOUND);
    }
}
