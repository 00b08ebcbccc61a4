using System.Collections.Generic;
using nsCYBEZO;
using nsQUARAVIK.nsPdfConverter.Interop.detail;
using nsQUARAVIK.nsClrUtility;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    partial class InteropEnumObject : OwnedEnumObjectBase, EnumCtrlClass
    {
        unsafe public InteropEnumObject(TEnumObject* enumObject)
            : base(enumObject, true)
        {

        }

        public DynamicLibrary LibraryHandle
        {
            protected get { return Dependency as DynamicLibrary; }
            set { Dependency = value; }
        }
        unsafe private TEnumObject* mEnumObject
        {
            get { return GetPointer(); }
        }
        /// <summary>
        /// Enumeration state is cleared before the base releases the native pointer, on both
        /// dispose and finalize.
        /// </summary>
        protected override void Dispose(bool i)
        {
            if (i)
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
        int mFileObjectCount;
        /// <summary>
        /// Wrappers handed out per document id; cleared together with the enumeration.
        /// </summary>
        private readonly Dictionary<int, InteropFileObject> mFileObjects;
    }
}
