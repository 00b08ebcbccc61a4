/*
 * Wraps a raw TFileObject pointer together with an optional dependency object. The base class only
 * forgets both on disposal, never releasing the native object itself; the owned subclass calls the
 * object's Release first when it was created with needRelease, and only then lets the base clear
 * the pointer. Because the pointer is null after the first disposal, a repeated Dispose or a later
 * finalizer does not release again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using nsCYBEZO;

namespace nsQUARAVIK.nsPdfConverter.Interop.detail
{
    internal abstract class NativeFileHandle : IDisposable
    {
        /// <summary>
        /// Any object assigned here stays reachable until disposal clears it.
        /// </summary>
        private object mDependency;
        private unsafe TFileObject* mPointer;

        public unsafe NativeFileHandle(TFileObject* ptr)
        {
            mPointer = ptr;
        }

        private unsafe void ReleaseReferences()
        {
            mPointer = null;
            mDependency = null;
        }

        ~NativeFileHandle()
        {
            Dispose(false);
        }

        protected virtual object Dependency
        {
            get { return mDependency; }
            set { mDependency = value; }
        }

        protected unsafe TFileObject* GetPointer()
        {
            return mPointer;
        }

        /// <summary>
        /// Returns the same raw pointer as GetPointer; no reference count is taken.
        /// </summary>
        protected unsafe TFileObject* GetReference()
        {
            return mPointer;
        }

        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                mPointer = null;
                mDependency = null;
                return;
            }

            ReleaseReferences();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SpecialName]
        public unsafe TFileObject* op_Explicit()
        {
            // Null once the wrapper has been disposed.
            return mPointer;
        }
    }

    internal abstract partial class OwnedNativeFileHandle : NativeFileHandle
    {
        private bool mNeedRelease;

        public unsafe OwnedNativeFileHandle(TFileObject* ptr, [MarshalAs(UnmanagedType.U1)] bool needRelease) : base(ptr)
        {
            mNeedRelease = needRelease;
        }

        /// <summary>
        /// Releases the native object when this wrapper owns it and still holds it.
        /// </summary>
        private unsafe void OnDisposing()
        {
            TFileObject* ptr = GetPointer();
            // The null test skips Release after an earlier dispose cleared the pointer, and
            // needRelease false leaves the object to another owner.
            if (mNeedRelease && ptr != null)
            {
                ptr->Release(ptr);
            }
        }

        private void OnFinalizing()
        {
            OnDisposing();
        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    OnDisposing();
                }
                finally
                {
                    // The finally clears the pointer and dependency even when Release throws.
                    base.Dispose(true);
                }

                return;
            }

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
