namespace SelveNor
{
    /// <summary>
    /// The result name RibbonCommandsHandler compares RunSecureAttach's result with: the attach did not run.
    /// </summary>
    internal static class AttachRunStatus
    {
        public const SecureAttachActionTaken DidNothing = SecureAttachActionTaken.NotExecuted;
    }
}
