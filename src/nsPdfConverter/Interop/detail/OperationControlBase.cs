/*
 * Base classes for wrappers of a native TOperationControl pointer. NativeOperationControlBase
 * stores the pointer with a dependency object and clears both when disposed.
 * OwnedOperationControlBase releases the native operation first when it was created as owner.
 * Derived classes reach the pointer only through GetPointer, so once disposed they see null.
 */
using System;
using nsCYBEZO;

namespace nsQUARAVIK.nsPdfConverter.Interop.detail
{
    abstract class NativeOperationControlBase : IDisposable
    {
        /// <summary>
        /// Keeps a dependency, such as the library set through LibraryHandle, reachable for the
        /// wrapper's lifetime.
        /// </summary>
        private object mDependency;
        unsafe private TOperationControl* mPointer;

        unsafe public NativeOperationControlBase(TOperationControl* ptr)
        {
            mPointer = ptr;
        }

        unsafe private void ClearPointer()
        {
            mPointer = null;
            mDependency = null;
        }

        protected virtual object Dependency
        {
            get { return mDependency; }
            set { mDependency = value; }
        }

        unsafe protected TOperationControl* GetPointer()
        {
            return mPointer;
        }

        /// <summary>
        /// Identical in result to GetPointer.
        /// </summary>
        unsafe protected TOperationControl* GetReference()
        {
            return mPointer;
        }

        /// <summary>
        /// Disposal and finalization clear the same two fields; only the route differs.
        /// </summary>
        unsafe protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                mPointer = null;
                mDependency = null;
            }
            else
            {
                ClearPointer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    abstract partial class OwnedOperationControlBase : NativeOperationControlBase
    {
        private bool mNeedRelease;

        unsafe public OwnedOperationControlBase(TOperationControl* ptr, bool needRelease)
            : base(ptr)
        {
            // When needRelease is false, disposal leaves the native operation alone and only
            // forgets the pointer.
            mNeedRelease = needRelease;
        }

        /// <summary>
        /// Releases the native object when this wrapper owns it and still holds it.
        /// </summary>
        unsafe private void OnDisposing()
        {
            TOperationControl* ptr = GetPointer();
            // The pointer is null after the first disposal, so repeated Dispose calls release the
            // native operation at most once.
            if (mNeedRelease && ptr != null)
            {
                ptr->Release(ptr);
            }
        }

        private void OnFinalizing()
        {
            OnDisposing();
        }

        /// <summary>
        /// OnDisposing and OnFinalizing do the same work. The finally still clears the base state
        /// if Release throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    OnDisposing();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    OnFinalizing();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
