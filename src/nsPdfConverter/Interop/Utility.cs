/*
 * Entry point for the interop layer. CreateEnumCtrl loads the engine library, resolves its
 * CreateEnumObject export and calls it with two static unmanaged callbacks, one for log text and
 * one for exceptions. It then wraps the returned object with the library attached as its
 * dependency. The callbacks forward to static delegate fields, so LogGenerated and ExceptionThrown
 * subscribers are process-wide and shared by every engine created here.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using nsCYBEZO;
using nsQUARAVIK.nsClrUtility;
using ClrToNativeStringHandle = System.String;
using ClrToNativeIntHandle = System.Object;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    public delegate void SaveLogMessage (string log);
    static class SaveLogMessageHandler
    {
        /// <summary>
        /// A multicast delegate combined and removed through the LogGenerated accessors; it is null
        /// while there are no subscribers.
        /// </summary>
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
        /// Loads the engine at dllPath and creates its enumeration of document types; throws
        /// DllNotFoundException when the library or its CreateEnumObject export can't be had.
        /// </summary>
        unsafe public static EnumCtrlClass CreateEnumCtrl(string dllPath)
        {
            DynamicLibrary library = new DynamicLibrary(dllPath);
            // The pointer type must match the export's real signature: two callback pointers in
            // and a TEnumObject pointer out, all cdecl.
            var createEnumObject = (delegate* unmanaged[Cdecl]<delegate* unmanaged[Cdecl]<char*, void>, delegate* unmanaged[Cdecl]<void>, TEnumObject*>)library.GetNativeAddress("CreateEnumObject");
            if (createEnumObject == null)
            {
                // The library is disposed before throwing, so a failed lookup does not leave it
                // held by this call.
                library.Dispose();
                throw new DllNotFoundException("CreateEnumObject can't be had from " + dllPath);
            }
            // The library becomes the wrapper's dependency, which keeps it referenced while the
            // enum object is in use.
            return new InteropEnumObject(createEnumObject(&SaveLog, &RaiseExceptionThrown)) { LibraryHandle = library };
        }

        /// <summary>
        /// UnmanagedCallersOnly is what allows &amp;SaveLog to be taken as an unmanaged function
        /// pointer; such a method cannot be called from managed code.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        unsafe private static void SaveLog(char* log)
        {
            // new string(char*) reads up to the first null character. A handler exception is not
            // caught here, and an exception leaving an UnmanagedCallersOnly method terminates the
            // process.
            SaveLogMessageHandler.mSaveLog?.Invoke(new string(log));
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void RaiseExceptionThrown()
        {
            // With no subscriber the native exception signal is ignored.
            ExceptionHandler.mExceptionHandler?.Invoke();
        }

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
