/*
 * Exposes a managed event to native code through a RevNotify structure allocated in unmanaged
 * memory, whose Notify function pointer calls RaiseRevEvent. RaiseRevEvent turns the native note
 * type, level and info into NotifyType and NotifyData and raises RevEvent. The explicit operator
 * hands out the raw structure pointer, which stays valid only until Dispose frees it.
 */
using System;
using System.Runtime.InteropServices;
using nsQUARAVIK.nsPdfConverter.Interop.detail;
using nsCYBEZO;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    partial class ClrRevNotify : IDisposable
    {
        /// <summary>
        /// Holds the delegate whose function pointer is stored in native memory; without this
        /// reference the GC could collect it and a later native call would jump to freed code.
        /// </summary>
        private RevEventFunction mRevEventFunction;
        unsafe private RevNotify* mRevNotify;
        public event OperationCtrlClass.RevNotifyHandler RevEvent;
        /// <summary>
        /// Builds the native RevNotify whose Notify calls RaiseRevEvent.
        /// </summary>
        unsafe public ClrRevNotify()
        {
            mRevEventFunction = RaiseRevEvent;
            mRevNotify = (RevNotify*)Marshal.AllocHGlobal(sizeof(RevNotify));
            mRevNotify->Notify = (delegate* unmanaged[Cdecl]<TNoteType, int, int, void>)Marshal.GetFunctionPointerForDelegate(mRevEventFunction);
        }
        unsafe public static explicit operator RevNotify* (ClrRevNotify notify)
        {
            return notify.mRevNotify;
        }
        void RaiseRevEvent(TNoteType noteType, int level, int info)
        {
            OperationCtrlClass.NotifyData noteData = new OperationCtrlClass.NotifyData(level, info);
            // With no subscriber the native notification is dropped; the NotifyData built above is
            // simply discarded.
            if (RevEvent != null)
            {
                // TNoteType is cast straight to NotifyType, so both enums must keep the same
                // numeric values.
                RevEvent((OperationCtrlClass.NotifyType)noteType, noteData);
            }
        }
        private delegate void RevEventFunction(TNoteType noteType, int level, int info);
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        unsafe protected virtual void Dispose(bool disposing)
        {
            // Native code must have stopped calling through this structure before it is freed;
            // InteropOperationControl unregisters it first for that reason.
            Marshal.FreeHGlobal((IntPtr)mRevNotify);
            mRevNotify = null;
        }
    }
}
