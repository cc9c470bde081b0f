/*
 * Supplies two read-only localized strings about metadata cleaning.
 */
namespace SelveNor
{
    public interface IMetadataLocalizedResources
    {
        string MetadataCleaningFailed { get; }

        string UseOriginalFileWithMetadata { get; }
    }
}
