/*
 * Reads data as byte arrays in sequence; HasNext tells whether more remains.
 */
namespace SelveNor.ItemContainers
{
    interface IAttachmentDataReader
    {
        byte[] Read();

        bool HasNext { get; }
    }
}
