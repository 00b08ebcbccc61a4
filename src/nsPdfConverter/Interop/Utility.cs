using System;
using nsCYBEZO;
using ClrToNativeStringHandle = System.String;
using ClrToNativeIntHandle = System.Object;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    public delegate void SaveLogMessage (string log);
    /// <summary>
    /// Static holder shared by the whole process; LogGenerated adds and removes through it.
    /// </summary>
    static class SaveLogMessageHandler
    {
        internal static SaveLogMessage mSaveLog;
    }
    public delegate void ExceptionNotification();
    static class ExceptionHandler
    {
        public static ExceptionNotification mExceptionHandler;
    }

    public static class Utility
    {
        /// <summary>
        /// Subscriptions are static, so a handler stays referenced until removed explicitly.
        /// </summary>
        public static event SaveLogMessage LogGenerated
        {
            add
            {
                SaveLogMessageHandler.mSaveLog += value;
            }
            remove
            {
                SaveLogMessageHandler.mSaveLog -= value;
            }
        }
        /// <summary>
        /// Static like LogGenerated; subscribers are notified without any exception details.
        /// </summary>
        public static event ExceptionNotification ExceptionThrown
        {
            add {
                ExceptionHandler.mExceptionHandler += value;
            }
            remove {
                ExceptionHandler.mExceptionHandler -= value;
            }
        }
    }
}
