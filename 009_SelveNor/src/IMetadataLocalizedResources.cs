/*
 * Supplies two localized strings used around metadata cleaning.
 */
namespace SelveNor
{
    public interface IMetadataLocalizedResources
    {
        string MetadataCleaningFailed { get; }
        string UseOriginalFileWithMetadata { get; }
    }
}
