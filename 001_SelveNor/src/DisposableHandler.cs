/*
 * Wraps a disposable object and disposes it on Dispose unless Complete was called first. A using
 * block can therefore release the object on failure paths, while a successful path calls Complete
 * to keep the object alive after the block.
 */
using System;

namespace SelveNor
{
    public sealed class DisposableHandler<T> : IDisposable where T : class, IDisposable
    {
        private readonly T coreObject;

        public bool NeedDispose { get; set; }

        public void Complete()
        {
            NeedDispose = false;
        }

        public DisposableHandler(Func<T> coreFunction)
        {
            if (coreFunction == null)
                throw new ArgumentNullException(nameof(coreFunction));

            coreObject = coreFunction();
            NeedDispose = true;
        }

        public DisposableHandler(T core)
        {
            coreObject = core;
            NeedDispose = true;
        }

        public T Value => coreObject;

        public void Dispose()
        {
            if (!NeedDispose) return;

            coreObject.Dispose();
        }
    }
}
