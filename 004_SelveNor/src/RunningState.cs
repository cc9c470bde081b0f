/*
 * Lifecycle stages declared in order, from Unknown through initialization to shutdown and
 * finalization.
 */
namespace SelveNor
{
    enum RunningState
    {
        Unknown,
        Initializing,
        Initialized,
        ShutdownBegun,
        Finalized
    }
}
