/*
 * Base for disposable classes: Dispose runs the subclass's DisposeOverride once, later calls skip
 * it, and finalization is suppressed on every call.
 */
using System;

namespace EZBPi
{
    public abstract class DisposableBase : IDisposable
    {
        private bool _disposed;
        protected abstract void DisposeOverride();

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                DisposeOverride();
                _disposed = true;
            }

            GC.SuppressFinalize(this);
        }
    }
}
