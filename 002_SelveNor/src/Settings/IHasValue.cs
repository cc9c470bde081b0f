/*
 * Lets an item report whether it carries a value, and that value.
 */
namespace SelveNor.Settings
{
    public interface IHasValue
    {
        bool HasValue { get; }
        object Value { get; }
    }
}
