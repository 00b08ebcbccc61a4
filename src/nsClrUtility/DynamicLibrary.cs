/*
 * Owns at most one native module handle at a time, loaded by the Win32 LoadLibraryEx wide or ANSI
 * entry points and released by FreeLibrary. Every load path calls Unload before loading, so
 * loading another path frees the previous module first, and a failed load leaves nothing held.
 * Managed-string overloads copy the text into an unmanaged buffer, call the pointer overload and
 * free the buffer in a finally block. Exported symbols are looked up with GetProcAddress only
 * while a handle is held, and Dispose or the finalizer frees the module.
 */
using System;
using System.Runtime.InteropServices;
using NativeRuntime;
using nsCYBEZO;

namespace nsQUARAVIK.nsClrUtility
{
    internal class DynamicLibrary : IDynamicLibrary
    {
        /// <summary>
        /// Null means no module is held; IsValid, GetAddress and Unload test it for null before
        /// doing anything.
        /// </summary>
        protected unsafe HINSTANCE__* hModule;
        
        public unsafe DynamicLibrary(string dllPath, uint dwFlags)
        {
            hModule = null;
            Load(dllPath, dwFlags);
        }

        public unsafe DynamicLibrary(char* dllPath, uint dwFlags)
        {
            hModule = null;
            Unload();
            hModule = NativeMethods.LoadLibraryExW(dllPath, null, dwFlags);
        }

        public unsafe DynamicLibrary(sbyte* dllPath, uint dwFlags)
        {
            hModule = null;
            Unload();
            hModule = NativeMethods.LoadLibraryExA(dllPath, null, dwFlags);
        }

        public unsafe DynamicLibrary(string dllPath)
        {
            hModule = null;
            Load(dllPath);
        }

        public unsafe DynamicLibrary(char* dllPath)
        {
            hModule = null;
            Unload();
            hModule = NativeMethods.LoadLibraryExW(dllPath, null, 0);
        }

        public unsafe DynamicLibrary(sbyte* dllPath)
        {
            hModule = null;
            Unload();
            hModule = NativeMethods.LoadLibraryExA(dllPath, null, 0);
        }

        public unsafe DynamicLibrary()
        {
            hModule = null;
        }

        /// <summary>
        /// Frees the module if the object is collected without Dispose having been called.
        /// </summary>
        ~DynamicLibrary()
        {
            Dispose(false);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Load(string dllPath)
        {
            return Load(dllPath, 0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(string dllPath, uint dwFlags)
        {
            // Starting at IntPtr.Zero keeps the finally block harmless if the copy throws, since
            // FreeHGlobal ignores a zero pointer.
            IntPtr nativePath = IntPtr.Zero;
            bool result;
            try
            {
                nativePath = Marshal.StringToHGlobalUni(dllPath);
                result = Load((char*) nativePath, dwFlags);
            }
            finally
            {
                Marshal.FreeHGlobal(nativePath);
            }

            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool LoadFromAnsiPath(AnsiString* dllPath)
        {
            sbyte* ptr = NativeMethods.GetCharacters(dllPath);
            Unload();
            hModule = NativeMethods.LoadLibraryExA(ptr, null, 0);
            return hModule != null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool LoadFromWidePath(WideString* dllPath)
        {
            char* ptr = NativeMethods.GetCharacters(dllPath);
            Unload();
            hModule = NativeMethods.LoadLibraryExW(ptr, null, 0);
            return hModule != null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(char* dllPath)
        {
            Unload();
            hModule = NativeMethods.LoadLibraryExW(dllPath, null, 0);
            return hModule != null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(char* dllPath, uint dwFlags)
        {
            Unload();
            hModule = NativeMethods.LoadLibraryExW(dllPath, null, dwFlags);
            return hModule != null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(sbyte* dllPath)
        {
            Unload();
            hModule = NativeMethods.LoadLibraryExA(dllPath, null, 0);
            return hModule != null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(sbyte* dllPath, uint dwFlags)
        {
            Unload();
            hModule = NativeMethods.LoadLibraryExA(dllPath, null, dwFlags);
            return hModule != null;
        }

        /// <summary>
        /// Returns IntPtr.Zero when no module is loaded or the export is not found.
        /// </summary>
        public virtual unsafe IntPtr GetAddress(string symbolName)
        {
            return new IntPtr(GetNativeAddress(symbolName));
        }

        public unsafe void* GetAddress(sbyte* symbolName)
        {
            return hModule != null
                ? NativeMethods.GetProcAddress(hModule, symbolName)
                : null;
        }

        public unsafe void* GetNativeAddress(string symbolName)
        {
            IntPtr nativeName = IntPtr.Zero;
            void* result;
            try
            {
                // GetProcAddress takes narrow export names, so the symbol is marshalled as ANSI
                // rather than UTF-16.
                nativeName = Marshal.StringToHGlobalAnsi(symbolName);
                result = GetAddress((sbyte*) nativeName);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeName);
            }

            return result;
        }

        public virtual unsafe void Unload()
        {
            // Returning early makes Unload idempotent, which every Load overload and Dispose rely
            // on.
            if (hModule == null)
            {
                return;
            }

            NativeMethods.FreeLibrary(hModule);
            // Clearing the handle after FreeLibrary stops a second Unload from freeing the same
            // module twice.
            hModule = null;
        }

        public virtual unsafe bool IsValid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return hModule != null; }
        }

        public unsafe HINSTANCE__* NativeHandle => hModule;

        /// <summary>
        /// Yields IntPtr.Zero when nothing is loaded.
        /// </summary>
        public virtual unsafe nint Handle => new IntPtr(hModule);

        public virtual unsafe string LibraryPath
        {
            // Null when nothing is loaded.
            get { return NativeMethods.GetModuleFileName(hModule); }
            // Goes through the virtual Load(string), so assigning replaces any loaded module and a
            // failed load leaves none; the success flag is discarded.
            set { Load(value); }
        }

        /// <summary>
        /// Both branches only unload, since the single resource is the native module and no managed
        /// members need releasing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Unload();
                return;
            }

            Unload();
        }

        public void Dispose()
        {
            Dispose(true);
            // The module is already freed, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }
    }
}
