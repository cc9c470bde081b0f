using System;

namespace SelveNor
{
  /// <summary>
  /// Defines read / write lock.
  /// </summary>
  internal interface IReadLock:IDisposable
  {
      /// <summary>
      /// This interface is internal, so only this assembly can take these locks.
      /// </summary>
      void SetReadLock(bool upgradeable);
      void SetWriteLock();
  }
}
