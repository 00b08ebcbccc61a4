/*
 * Wraps a native TEnumObject that this wrapper owns and releases on disposal. EnumDocuments asks
 * the native object for its count and wraps each document by index in an InteropFileObject. These
 * wrappers are kept in a dictionary, which the indexer and Attrib read. Reset and EnumDocuments
 * first dispose the wrappers from the previous call, so ids are valid only until the next such
 * call. Every child wrapper gets the same LibraryHandle, keeping the loaded library referenced
 * while any of them lives.
 */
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

        /// <summary>
        /// Wraps every document the engine now has; wrappers from an earlier call are disposed.
        /// </summary>
        unsafe public ICollection<int> EnumDocuments()
        {
            ClearEnum();
            // A count of 0 leaves the dictionary empty and returns no keys.
            mFileObjectCount = mEnumObject->Count(mEnumObject);
            for (int id = 0; id < mFileObjectCount; id++)
            {
                mFileObjects[id] = new InteropFileObject(mEnumObject->Document(mEnumObject, id)) { LibraryHandle = LibraryHandle };
            }
            // Keys is a live view of the dictionary, so a later Reset or EnumDocuments empties the
            // collection the caller already holds.
            return mFileObjects.Keys;
        }

        public DocObjectClass this[int docObjId]
        {
            // Throws KeyNotFoundException for an id that the last EnumDocuments call did not
            // produce.
            get { return mFileObjects[docObjId]; }
        }

        public DocObjectClass.Info Attrib(int docObjId)
        {
            return mFileObjects[docObjId].GetInfo();
        }

        unsafe public int Reset(string path)
        {
            ClearEnum();
            // fixed pins the string and yields a pointer to its UTF-16 characters, which are
            // null-terminated in memory; the pointer is valid only during the native call.
            fixed (char* nativePath = path)
            {
                return mEnumObject->Reset(mEnumObject, nativePath);
            }
        }

        unsafe public int Convert(DocObjectClass inDocObj, DocObjectClass outDocObj, out OperationCtrlClass opCtrl)
        {
            TOperationControl* operation = null;
            // Both documents are cast to NativeFileHandle, so any other DocObjectClass
            // implementation makes the cast throw InvalidCastException.
            int result = mEnumObject->Convert(mEnumObject, ((NativeFileHandle)inDocObj).op_Explicit(), ((NativeFileHandle)outDocObj).op_Explicit(), &operation);
            // A native null operation gives a null opCtrl, and the native result is still
            // returned. Otherwise the new wrapper owns the operation and must be disposed by the
            // caller.
            opCtrl = operation == null ? null : new InteropOperationControl(operation) { LibraryHandle = LibraryHandle };
            return result;
        }

        /// <summary>
        /// Disposes each document wrapper and resets the count, leaving the native enum object
        /// itself untouched.
        /// </summary>
        private void ClearEnum()
        {
            foreach (InteropFileObject fileObject in mFileObjects.Values)
            {
                fileObject.Dispose();
            }
            mFileObjects.Clear();
            mFileObjectCount = 0;
        }

        public DynamicLibrary LibraryHandle
        {
            // Returns null when the stored dependency is not a DynamicLibrary.
            protected get { return Dependency as DynamicLibrary; }
            set { Dependency = value; }
        }
        unsafe private TEnumObject* mEnumObject
        {
            get { return GetPointer(); }
        }
        /// <summary>
        /// Child wrappers are disposed before the base releases the enum object, and the finally
        /// makes the release happen even if a child's Dispose throws. Both branches do the same
        /// work and differ only in the flag passed on.
        /// </summary>
        protected override void Dispose(bool disposing)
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
        /// <summary>
        /// Set from the native count; the dictionary holds ids 0 to count − 1, for example 0, 1 and
        /// 2 for a count of 3.
        /// </summary>
        int mFileObjectCount;
        private readonly Dictionary<int, InteropFileObject> mFileObjects = new Dictionary<int, InteropFileObject>();
    }
}
