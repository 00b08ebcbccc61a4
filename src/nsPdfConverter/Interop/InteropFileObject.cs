using System;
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

        /// <summary>
        /// For reference types default(T) is null, so a fresh instance is made and handed to the
        /// native side to fill; value types go in as their zero value.
        /// </summary>
        public virtual int ControlOut<T>(DocObjectClass.ControlId cid, out T data)
        {
            data = default(T);
            if (data == null)
            {
                // Requires T to have a public parameterless constructor, or this throws.
                data = Activator.CreateInstance<T>();
            }
            return Control(cid, ref data);
        }

        public virtual int ControlInOut<T>(DocObjectClass.ControlId cid, ref T data)
        {
            return Control(cid, ref data);
        }
        #endregion
        /// <summary>
        /// Stored as the base Dependency, which keeps the loaded library reachable while this
        /// handle lives; the getter yields null if the dependency is not a DynamicLibrary.
        /// </summary>
        public DynamicLibrary LibraryHandle
        {
            protected get { return Dependency as DynamicLibrary; }
            set { Dependency = value; }
        }
        unsafe private TFileObject* mFileObject
        {
            get { return GetPointer(); }
        }
    }
}
