/*
 * Wraps a native TOperationControl pointer and tracks revision notifications in a map. Each
 * managed handler maps to its revision id and its native callback record. DestroyManaged,
 * FinalizeNative and both branches of Dispose all call RemoveAllRevNotify. Dispose passes release
 * to the base class afterwards, even if that call throws.
 */
namespace nsQUARAVIK.nsPdfConverter.Interop
{
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using nsQUARAVIK.nsClrUtility;
    using nsQUARAVIK.nsPdfConverter.Interop.detail;
    using nsCYBEZO;

    internal partial class OperationControl : OwnedOperationControlBase, OperationCtrlClass
    {
        /// <summary>
        /// Keyed by the handler delegate, so equal delegate values share a single entry.
        /// </summary>
        private readonly Dictionary<OperationCtrlClass.RevNotifyHandler, NativeRevNotifyInfo> mNotifications =
            new Dictionary<OperationCtrlClass.RevNotifyHandler, NativeRevNotifyInfo>();

        public unsafe OperationControl(TOperationControl* opCtrl)
            : base(opCtrl, true)
        {
            
        }

        private void DestroyManaged()
        {
            RemoveAllRevNotify();
        }

        private void FinalizeNative()
        {
            RemoveAllRevNotify();
        }

        public DynamicLibrary LibraryHandle
        {
            protected get
            {
                return (DynamicLibrary)Dependency;
            }
            set
            {
                Dependency = value;
            }
        }

        private unsafe TOperationControl* mOperationCtrl
        {
            get
            {
                return GetReference();
            }
        }

        /// <summary>
        /// Pairs the revision id with the ClrRevNotify record made for one handler. Because this is
        /// a struct, reading it from the dictionary returns a copy.
        /// </summary>
        private struct NativeRevNotifyInfo
        {
            public int RevId;
            public ClrRevNotify NativeNotify;
        }

        /// <summary>
        /// The try/finally makes base.Dispose run with the same disposing flag even when
        /// RemoveAllRevNotify throws. The U1 marshaling marks the bool as a single byte.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    RemoveAllRevNotify();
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
                    RemoveAllRevNotify();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
