/*
 * Defines the managed contract for a conversion operation: start it over a range, pause, resume or
 * cancel it, read its status, bind input and output documents, and subscribe to notifications. The
 * nested types describe what arrives with a notification: its kind, a level and info pair, context
 * codes and the operation states.
 */
using System;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    public interface OperationCtrlClass : IDisposable
    {
        /// <summary>
        /// start and end are passed unchanged to the native Start.
        /// </summary>
        int Start(int start, int end);
        int Pause();
        int Resume();
        int Cancel();
        OperationCtrlClass.Status Statu { get; }
        int Bind(DocObjectClass inDocObj, DocObjectClass outDocObj);
        event OperationCtrlClass.RevNotifyHandler Notify;

        /// <summary>
        /// A plain value pair, copied into each handler call, so handlers cannot change what other
        /// handlers receive.
        /// </summary>
        public struct NotifyData
        {
            public int Level;
            public int Info;
            public NotifyData(int level, int info)
            {
                Level = level;
                Info = info;
            }
        }

        /// <summary>
        /// Marked Flags, yet its members are listed as whole values rather than single bits.
        /// </summary>
        [Flags]
        public enum NotifyContext : int
        {
            ErrorWriteHtml = 40962,
            ErrorReadHtml = 40961,
            ErrorWriteTxt = 36866,
            ErrorReadTxt = 36865,
            ErrorWritePpt = 32770,
            ErrorReadPpt = 32769,
            ErrorWriteRtf = 28674,
            ErrorReadRtf = 28673,
            ErrorReadWord = 24578,
            ErrorWriteWord = 24577,
            ErrorWritePdf = 16386,
            ErrorReadPdf = 16385,
            ErrorAdapterWriting = 896,
            ErrorAdapterReading = 864,
            ErrorDocItrRights = 832,
            InfoCallCOMError = 816,
            ErrorPageRange = 800,
            ErrorDocItrNoReady = 784,
            InfoErrorTarget = 608,
            InfoCancelTarget = 592,
            InfoDoneTarget = 576,
            InfoDonePage = 560,
            InfoPageToDocument = 544,
            InfoPageFromDocument = 528,
            MaskError = 3145728,
            InfoTestReserve = 272,
            InfoUnknownError = 0,
        }

        /// <summary>
        /// Its numeric values must match the native TNoteType, because ClrRevNotify converts
        /// between the two by a direct cast.
        /// </summary>
        public enum NotifyType : int
        {
            Reserve = 0,
            Error = 1,
            Schedule = 5,
            Infos = 3,
            Warn = 2,
            Process = 4,
        }

        /// <summary>
        /// Every handler receives the notification kind together with the level and info pair from
        /// the native callback.
        /// </summary>
        public delegate void RevNotifyHandler(OperationCtrlClass.NotifyType noteType, OperationCtrlClass.NotifyData notify);

        /// <summary>
        /// Filled by casting the native status int, so these numbers must match what the engine
        /// returns.
        /// </summary>
        public enum Status : int
        {
            Exiting = 65287,
            Paused = 65285,
            Pausing = 65283,
            Running = 65281,
            Ready = 65280,
        }
    }
}
