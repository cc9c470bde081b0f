/*
 * Recipient line kinds To, Cc and Bcc, numbered from zero.
 */
namespace SelveNor
{
    enum RecipientType
    {
        To = 0,
        Cc = 1,
        Bcc = 2
    }
}
