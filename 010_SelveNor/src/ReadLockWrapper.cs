/*
 * Hands out sessions over one shared ReaderWriterLockSlim. Each session records which mode it
 * entered: read, upgradeable read or write. It enters locks with its own timeout and releases only
 * what it holds. LockSession creates a session and tries a read lock at once. Create returns a
 * bare session for the caller to lock later.
 */
using System;
using System.Threading;

namespace SelveNor
{
    sealed class ReadLockWrapper : IDisposable
    {
        private readonly ReaderWriterLockSlim _sessionLock = new ReaderWriterLockSlim();

        public IReadLock LockSession(TimeSpan timeout, bool upgradeable)
        {
            ReadLockWrapperSession session = null;
            try
            {
                // If a later step throws, the session is disposed before rethrowing, so a lock it
                // already entered is released.
                session = new ReadLockWrapperSession(_sessionLock);
                session.Timeout = timeout;
                // TryEnter returns false on timeout, so the flag stays false and Dispose releases
                // nothing.
                session.SetReadLock(upgradeable);
                return session;
            }
            catch
            {
                session?.Dispose();
                throw;
            }
        }

        public IReadLock Create() => new ReadLockWrapperSession(_sessionLock);

        public void Dispose()
        {
            Utils.SafeDispose(_sessionLock);
        }

        private sealed class ReadLockWrapperSession : IReadLock
        {
            private readonly ReaderWriterLockSlim _sessionLock;
            private bool writeLock;
            private bool readLockNonUpgradeable;
            private bool readLockUpgradeable;
            /// <summary>
            /// One day unless the caller sets it before locking.
            /// </summary>
            public TimeSpan Timeout { get; set; } = TimeSpan.FromDays(1);

            public ReadLockWrapperSession(ReaderWriterLockSlim sessionLock)
            {
                _sessionLock = sessionLock;
            }

            public void SetReadLock(bool upgradeable)
            {
                // Only the first lock request counts, so a repeated call while any lock is held
                // does nothing.
                if ((!writeLock) && (!readLockNonUpgradeable) && (!readLockUpgradeable))
                {
                    if (upgradeable)
                        readLockUpgradeable = _sessionLock.TryEnterUpgradeableReadLock(Timeout);
                    else
                        readLockNonUpgradeable = _sessionLock.TryEnterReadLock(Timeout);
                }
            }

            public void SetWriteLock()
            {
                // A default ReaderWriterLockSlim throws when a thread holding a plain read lock
                // enters write mode, so that lock is dropped first; an upgradeable read lock may
                // be held while entering write mode.
                ExitNonUpgradeableLock();
                if (!writeLock)
                    writeLock = _sessionLock.TryEnterWriteLock(Timeout);
            }

            public void Dispose()
            {
                // Write is exited before upgradeable read because a write lock entered from
                // upgradeable mode must be released first.
                if (writeLock)
                {
                    _sessionLock.ExitWriteLock();
                    writeLock = false;
                }

                if (readLockUpgradeable)
                {
                    _sessionLock.ExitUpgradeableReadLock();
                    readLockUpgradeable = false;
                }

                ExitNonUpgradeableLock();
            }

            private void ExitNonUpgradeableLock()
            {
                if (readLockNonUpgradeable)
                {
                    _sessionLock.ExitReadLock();
                    readLockNonUpgradeable = false;
                }
            }
        }
    }
}
