/*
 * Supplies message texts by name from the Messages resource manager for the current UI culture.
 */
namespace SelveNor
{
    using System;

    internal class ResourceMessages : IResourceMessages
    {
        public string this[string propertyName] => Messages.ResourceManager.GetString(propertyName);
        public Type ResourceType => typeof(Messages);
    }
}
