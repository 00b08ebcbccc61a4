/*
 * Wraps a native TFileObject pointer and sends typed data to it by control id through Control<T>.
 * ControlOut builds a starting value before the call. ControlInOut passes the caller's value
 * unchanged. Both return Control's int result.
 */
namespace nsQUARAVIK.nsPdfConverter.Interop
{
    using System;
    using nsQUARAVIK.nsClrUtility;
    using nsQUARAVIK.nsPdfConverter.Interop.detail;
    using nsCYBEZO;

    internal partial class FileObject : OwnedNativeFileHandle, DocObjectClass
    {
        public unsafe FileObject(TFileObject* fileObject)
            : base(fileObject, true)
        {
        }

        public virtual int ControlOut<T>(DocObjectClass.ControlId cid, out T data)
        {
            // A value type keeps its zeroed default. For a reference type, default is null, so an
            // instance is created with the type's parameterless constructor. A type without one
            // makes Activator throw.
            data = default(T);
            if (data == null)
            {
                data = (T) Activator.CreateInstance(typeof (T));
            }
            return Control<T>(cid, ref data);
        }

        public virtual int ControlInOut<T>(DocObjectClass.ControlId cid, ref T data)
        {
            return Control<T>(cid, ref data);
        }

        /// <summary>
        /// The getter casts Dependency to DynamicLibrary and throws if it holds another type.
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

        private unsafe TFileObject* mFileObject
        {
            get
            {
                return base.GetReference();
            }
        }
    }
}
