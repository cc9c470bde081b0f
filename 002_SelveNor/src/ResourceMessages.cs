/*
 * Looks up message strings by key through the Messages resource manager, and reports Messages as
 * the resource type.
 */
using System;
using JetBrains.Annotations;

namespace SelveNor
{
    internal class ResourceMessages : IResourceMessages
    {
        [NotNull]
        public string this[[NotNull] string propertyName] => Messages.ResourceManager.GetString(propertyName);

        /// <summary>
        /// Resource type for message strings
        /// </summary>
        public Type ResourceType => typeof(Messages);
    }
}
