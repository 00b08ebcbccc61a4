/*
 * Wraps a native TOperationControl that this wrapper owns, forwarding start, pause, resume,
 * cancel, status and document binding through the native function table. Each Notify handler added
 * gets its own ClrRevNotify registered through native AddRevNotify. The returned id and the
 * ClrRevNotify are kept in a dictionary keyed by the handler, so removing the handler can
 * unregister and free exactly that registration. Dispose unregisters every remaining handler
 * before the base releases the native operation.
 */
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

        unsafe public int Start(int start, int end)
        {
            return mOperationCtrl->Start(mOperationCtrl, start, end);
        }

        unsafe public int Pause()
        {
            return mOperationCtrl->Pause(mOperationCtrl);
        }

        unsafe public int Resume()
        {
            return mOperationCtrl->Resume(mOperationCtrl);
        }

        unsafe public int Cancel()
        {
            return mOperationCtrl->Cancel(mOperationCtrl);
        }

        unsafe public OperationCtrlClass.Status Statu
        {
            // The native int is cast directly, so a value outside the Status members comes through
            // as an unnamed number.
            get { return (OperationCtrlClass.Status)mOperationCtrl->Status(mOperationCtrl); }
        }

        unsafe public int Bind(DocObjectClass inDocObj, DocObjectClass outDocObj)
        {
            // Both documents must be NativeFileHandle instances; otherwise the casts throw
            // InvalidCastException.
            return mOperationCtrl->Bind(mOperationCtrl, ((NativeFileHandle)inDocObj).op_Explicit(), ((NativeFileHandle)outDocObj).op_Explicit());
        }

        /// <summary>
        /// Each handler gets a native registration of its own.
        /// </summary>
        public event OperationCtrlClass.RevNotifyHandler Notify
        {
            add
            {
                unsafe
                {
                    ClrRevNotify notify = new ClrRevNotify();
                    // This ClrRevNotify raises only this one handler, which keeps each
                    // registration independent of the others.
                    notify.RevEvent += value;
                    int revId = mOperationCtrl->AddRevNotify(mOperationCtrl, (RevNotify*)notify);
                    // Handlers are keyed by delegate equality, so adding a handler equal to one
                    // already registered makes Add throw ArgumentException.
                    mNotifications.Add(value, new NativeRevNotifyInfo { RevId = revId, NativeNotify = notify });
                }
            }
            remove
            {
                NativeRevNotifyInfo info;
                // Removing a handler that was never added, or was already removed, does nothing.
                if (mNotifications.TryGetValue(value, out info))
                {
                    RemoveRevNotify(info);
                    mNotifications.Remove(value);
                }
            }
        }

        unsafe private void RemoveRevNotify(NativeRevNotifyInfo info)
        {
            // The native side is told to stop first, so it no longer calls through the structure
            // when Dispose frees it on the next line.
            mOperationCtrl->RemoveRevNotify(mOperationCtrl, info.RevId);
            info.NativeNotify.Dispose();
        }

        private void RemoveAllRevNotify()
        {
            // Entries are only read during the loop and cleared afterwards, because a Dictionary
            // cannot be modified while it is being enumerated.
            foreach (NativeRevNotifyInfo info in mNotifications.Values)
            {
                RemoveRevNotify(info);
            }
            mNotifications.Clear();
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
        /// Notifications are unregistered while the native operation is still held, and the finally
        /// makes the base release it even if an unregistration throws. Both branches do the same
        /// work.
        /// </summary>
        protected override void Dispose(bool disposing)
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
        private readonly Dictionary<OperationCtrlClass.RevNotifyHandler, NativeRevNotifyInfo> mNotifications = new Dictionary<OperationCtrlClass.RevNotifyHandler, NativeRevNotifyInfo>();
        /// <summary>
        /// Pairs the native registration id with the ClrRevNotify whose memory must stay allocated
        /// until that id is removed.
        /// </summary>
        private struct NativeRevNotifyInfo
        {
            public int RevId;
            public ClrRevNotify NativeNotify;
        }
    }
}
