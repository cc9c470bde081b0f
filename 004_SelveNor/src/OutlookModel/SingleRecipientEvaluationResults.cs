/*
 * Outcomes of counting recipients: none, one, one with Cc, or several.
 */
namespace SelveNor.OutlookModel
{
    enum SingleRecipientEvaluationResults
    {
        NoRecipients = 0,
        SingleRecipient = 1,
        SingleWithCc = 2,
        MultipleRecipients = 3,
    }
}
