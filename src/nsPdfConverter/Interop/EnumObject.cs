/*
 * Wraps a native TEnumObject pointer, passing true to the base constructor, and keeps an integer
 * counter and a map from integer keys to FileObject wrappers. The library handle is stored in the
 * base Dependency slot. The native pointer is read back through GetReference. Both disposal paths
 * call ClearEnum before the base class releases the object.
 */
namespace nsQUARAVIK.nsPdfConverter.Interop
{
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using nsQUARAVIK.nsClrUtility;
    using nsQUARAVIK.nsPdfConverter.Interop.detail;
    using nsCYBEZO;

    internal partial class EnumObject : OwnedEnumObjectBase, EnumCtrlClass
    {
        /// <summary>
        /// Integer count kept next to mFileObjects.
        /// </summary>
        private int mFileObjectCount;
        private readonly Dictionary<int, FileObject> mFileObjects =
            new Dictionary<int, FileObject>();

        public unsafe EnumObject(TEnumObject* enumObject)
            : base(enumObject, true)
        {
            
        }

        /// <summary>
        /// Does the same ClearEnum step as the disposing branch of Dispose.
        /// </summary>
        private void DestroyManaged()
        {
            ClearEnum();
        }

        /// <summary>
        /// The getter casts Dependency to DynamicLibrary, so any other kind of object stored there
        /// makes the getter throw InvalidCastException. A null value is returned as null.
        /// </summary>
        public DynamicLibrary LibraryHandle
        {
            protected get
            {
                return (DynamicLibrary) Dependency;
            }
            set
            {
                Dependency = value;
            }
        }

        /// <summary>
        /// Calls GetReference on every access instead of caching the pointer.
        /// </summary>
        private unsafe TEnumObject* mEnumObject
        {
            get
            {
                return GetReference();
            }
        }

        /// <summary>
        /// ClearEnum runs on both the disposing and the finalizer path before base disposal. The
        /// finally block ensures the base releases the native object even if ClearEnum throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ClearEnum();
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
                    ClearEnum();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
