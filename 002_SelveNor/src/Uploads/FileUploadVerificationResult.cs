/*
 * Outcomes of checking an uploaded file against its local copy.
 */
namespace SelveNor.Uploads
{
    public enum FileUploadVerificationResult
    {
        NonVerified,
        LocalNotAvailable,
        MatchOk,
        DifferentContent
    }
}
