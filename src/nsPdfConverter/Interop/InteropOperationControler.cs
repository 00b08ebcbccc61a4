using System;
using System.Collections.Generic;
using nsCYBEZO;
using nsQUARAVIK.nsPdfConverter.Interop.detail;
using nsQUARAVIK.nsClrUtility;
using ClrToNativeHandle = System.IntPtr;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    partial class InteropOperationControl : OwnedOperationControlBase, OperationCtrlClass
    {
        unsafe public InteropOperationControl(TOperationControl* opCtrl)
            : base(opCtrl, true)
        {

        }

        public DynamicLibrary LibraryHandle
        {
            protected get { return Dependency as DynamicLibrary; }
            set { Dependency = value; }
        }
        unsafe private TOperationControl* mOperationCtrl
        {
            get { return GetPointer(); }
        }
        /// <summary>
        /// Notification registrations are removed on both the dispose and finalize paths, before
        /// the base clears the pointer they need.
        /// </summary>
        protected override void Dispose(bool i)
        {
            if (i)
            {
                try
                {
                    RemoveAllRevNotify();
                }
                finally
                {
                    // In finally so the pointer and dependency are cleared even if unregistering
                    // throws.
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
        /// <summary>
        /// Keyed by the managed handler, so one handler maps to a single native registration;
        /// adding the same handler again collides with its key.
        /// </summary>
        private readonly Dictionary<OperationCtrlClass.RevNotifyHandler, NativeRevNotifyInfo> mNotifications = new Dictionary<OperationCtrlClass.RevNotifyHandler, NativeRevNotifyInfo>();
        private struct NativeRevNotifyInfo
        {
            /// <summary>
            /// Id returned by the native side, needed to unregister this notification.
            /// </summary>
            public int RevId;
            /// <summary>
            /// Held here so the native wrapper and its callback stay alive while registered.
            /// </summary>
            public ClrRevNotify NativeNotify;
        }
    }
}
