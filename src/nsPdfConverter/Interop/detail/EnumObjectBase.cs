/*
 * Base classes for wrappers of a native TEnumObject pointer. NativeEnumObjectBase holds the
 * pointer together with a dependency object, which derived classes use to keep the loaded library
 * referenced. On disposal it only clears both fields. OwnedEnumObjectBase adds a native Release
 * when it was built as the owner, and runs it before the base clears the pointer so the pointer is
 * still readable.
 */
using System;
using nsCYBEZO;

namespace nsQUARAVIK.nsPdfConverter.Interop.detail
{
    abstract class NativeEnumObjectBase : IDisposable
    {
        /// <summary>
        /// Exists only to keep another object reachable for as long as this wrapper holds its
        /// pointer.
        /// </summary>
        private object mDependency;
        unsafe private TEnumObject* mPointer;

        unsafe public NativeEnumObjectBase(TEnumObject* ptr)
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

        unsafe protected TEnumObject* GetPointer()
        {
            return mPointer;
        }

        /// <summary>
        /// Returns the same pointer as GetPointer.
        /// </summary>
        unsafe protected TEnumObject* GetReference()
        {
            return mPointer;
        }

        /// <summary>
        /// Both branches null the pointer and the dependency, so after disposal GetPointer yields
        /// null.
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

    abstract partial class OwnedEnumObjectBase : NativeEnumObjectBase
    {
        private bool mNeedRelease;

        unsafe public OwnedEnumObjectBase(TEnumObject* ptr, bool needRelease)
            : base(ptr)
        {
            // false means the wrapper borrows the pointer and never releases it.
            mNeedRelease = needRelease;
        }

        /// <summary>
        /// Releases the native object when this wrapper owns it and still holds it.
        /// </summary>
        unsafe private void OnDisposing()
        {
            TEnumObject* ptr = GetPointer();
            // The null check makes a second Dispose harmless: the first releases the object and
            // the base nulls the pointer, and the second finds null and skips.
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
        /// The finally makes the pointer and dependency clear even if the native Release throws.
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
