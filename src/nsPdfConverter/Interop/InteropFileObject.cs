/*
 * Wraps a native TFileObject that this wrapper owns, forwarding GetInfo, Open, Close and Control
 * through the object's native function table. Data crossing the boundary is copied into a
 * temporary unmanaged buffer, passed to the native call, copied back and freed in finally blocks.
 * Native code therefore must not keep the buffer pointer after the call. ControlIn, ControlOut and
 * ControlInOut all go through Control<T> and differ only in what the caller gets back.
 */
using System;
using System.Runtime.InteropServices;
using nsQUARAVIK.nsClrUtility;
using nsCYBEZO;
using nsQUARAVIK.nsPdfConverter.Interop.detail;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    class InteropFileObject : OwnedNativeFileHandle, DocObjectClass
    {
        #region DocObjectClass 成员

        unsafe public InteropFileObject(TFileObject* fileObject)
            : base(fileObject, true)
        {

        }

        unsafe public virtual DocObjectClass.Info GetInfo()
        {
            // The buffer is sized from the managed layout of Info and must match what the native
            // GetInfo writes. The finally frees it even when PtrToStructure throws.
            IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf<DocObjectClass.Info>());
            try
            {
                mFileObject->GetInfo(mFileObject, (void*)info);
                return Marshal.PtrToStructure<DocObjectClass.Info>(info);
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }

        unsafe public virtual int Open(string filePath, DocObjectClass.Capability fileCap)
        {
            // The path is pinned only for the duration of the native Open call.
            fixed (char* path = filePath)
            {
                // The Capability value is passed as its plain int value.
                return mFileObject->Open(mFileObject, path, (int)fileCap);
            }
        }

        unsafe public virtual void Close()
        {
            mFileObject->Close(mFileObject);
        }

        /// <summary>
        /// data is marshalled into native memory for the call and read back from it; what was
        /// marshalled is freed afterwards.
        /// </summary>
        unsafe public virtual int Control<T>(DocObjectClass.ControlId cid, ref T data)
        {
            IntPtr native = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            try
            {
                // false is correct for a fresh, uninitialized buffer; true would try to free
                // garbage pointers found in it.
                Marshal.StructureToPtr(data, native, false);
                try
                {
                    int result = mFileObject->Control(mFileObject, (int)cid, (void*)native);
                    // The native side may have changed the buffer, so it is read back into data
                    // before cleanup.
                    data = Marshal.PtrToStructure<T>(native);
                    return result;
                }
                finally
                {
                    // Frees any memory StructureToPtr allocated for reference fields such as
                    // strings. It runs after the read-back and before the buffer itself is freed.
                    Marshal.DestroyStructure<T>(native);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }

        /// <summary>
        /// data is a copy, so what the native side writes does not reach the caller.
        /// </summary>
        public virtual int ControlIn<T>(DocObjectClass.ControlId cid, [In] T data)
        {
            return Control(cid, ref data);
        }

        public virtual int ControlOut<T>(DocObjectClass.ControlId cid, out T data)
        {
            data = default(T);
            // default(T) is null only for reference and nullable types. For those an instance is
            // created so there is something to marshal, and Activator.CreateInstance throws
            // MissingMethodException if T has no parameterless constructor. Value types stay
            // zeroed.
            if (data == null)
            {
                data = Activator.CreateInstance<T>();
            }
            return Control(cid, ref data);
        }

        public virtual int ControlInOut<T>(DocObjectClass.ControlId cid, ref T data)
        {
            return Control(cid, ref data);
        }
        #endregion
        public DynamicLibrary LibraryHandle
        {
            protected get { return Dependency as DynamicLibrary; }
            set { Dependency = value; }
        }
        /// <summary>
        /// Reads the base's pointer each time, so after disposal it yields null.
        /// </summary>
        unsafe private TFileObject* mFileObject
        {
            get { return GetPointer(); }
        }
    }
}
