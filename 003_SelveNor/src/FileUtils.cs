/*
 * Runs a file action up to five times and waits longer after each IOException or
 * UnauthorizedAccessException. Other exceptions reach the caller at once, and the fifth failure
 * reaches it too, because the filter no longer matches.
 */
namespace SelveNor
{
    /// <summary>
    /// File operations that retry while another process (a virus scanner, the indexer) holds the file.
    /// </summary>
    public static class FileUtils
    {
        private const int LockRetries = 5;
        private const int LockRetryDelayMs = 200;

        public static void ExecuteWithLockRetries(Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < LockRetries)
                {
                    // Linear back-off: it waits 200, 400, 600 and 800 ms after attempts 1 to 4,
                    // about two seconds in all.
                    Thread.Sleep(LockRetryDelayMs * attempt);
                }
            }
        }

        public static void DeleteIfExistsWithLockRetries(string filePath)
        {
            ExecuteWithLockRetries(() =>
            {
                // Checked on each attempt, so a file that is gone meanwhile ends the retries
                // quietly.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            });
        }
    }
}
