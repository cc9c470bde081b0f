/*
 * Path-based reader over response content; SelectNodes yields a nested parser for each collection
 * element.
 */
using System.Collections.Generic;

namespace SelveNor.HttpHelpers
{
    public interface IResponseContentParser
    {
        bool IsEmpty { get; }

        string[] ReadErrors();

        string GetData(string path);

        IEnumerable<IResponseContentParser> SelectNodes(string collectionFieldPath, string elementName);
    }
}
