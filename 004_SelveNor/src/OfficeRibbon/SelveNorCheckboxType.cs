/*
 * Ribbon checkbox kinds, with Unknown as the zero default value.
 */
namespace SelveNor.OfficeRibbon
{
    enum SelveNorCheckboxType
    {
        Unknown = 0,
        RequireAuthentication = 1,
        PrivateMessage = 2
    }
}
