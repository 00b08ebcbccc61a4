using System;
using System.Runtime.InteropServices;
using NativeRuntime;
using nsCYBEZO;

namespace nsQUARAVIK.nsClrUtility
{
    /// <summary>
    /// Owns one module handle from LoadLibraryEx; a new load always frees the previous handle
    /// first, and Unload or Dispose frees it.
    /// </summary>
    internal class DynamicLibrary : IDynamicLibrary
    {
        protected unsafe HINSTANCE__* hModule;
        
        public unsafe DynamicLibrary(string dllPath, uint dwFlags)
        {
            // The handle must be null before Load, because Load calls Unload, which frees any
            // non-null handle.
            hModule = (HINSTANCE__*) 0;
            Load(dllPath, dwFlags);
        }

        public unsafe DynamicLibrary(char* dllPath, uint dwFlags)
        {
            hModule = (HINSTANCE__*) 0;
            // Unload is a no-op here since the handle was just cleared.
            Unload();
            hModule = NativeMethods.LoadLibraryExW(dllPath, null, dwFlags);
        }

        public unsafe DynamicLibrary(sbyte* dllPath, uint dwFlags)
        {
            hModule = (HINSTANCE__*) 0;
            Unload();
            hModule = NativeMethods.LoadLibraryExA(dllPath, null, dwFlags);
        }

        public unsafe DynamicLibrary(string dllPath)
        {
            hModule = (HINSTANCE__*) 0;
            Load(dllPath);
        }

        public unsafe DynamicLibrary(char* dllPath)
        {
            hModule = (HINSTANCE__*) 0;
            Unload();
            hModule = NativeMethods.LoadLibraryExW(dllPath, null, 0);
        }

        public unsafe DynamicLibrary(sbyte* dllPath)
        {
            hModule = (HINSTANCE__*) 0;
            Unload();
            hModule = NativeMethods.LoadLibraryExA(dllPath, null, 0);
        }

        public unsafe DynamicLibrary()
        {
            hModule = (HINSTANCE__*) 0;
        }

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
            IntPtr zero = IntPtr.Zero;
            bool result;
            try
            {
                // The path is copied into unmanaged UTF-16 memory and freed in finally even if the
                // load throws.
                zero = Marshal.StringToHGlobalUni(dllPath);
                result = Load((char*) ((void*) zero), dwFlags);
            }
            finally
            {
                // FreeHGlobal accepts IntPtr.Zero, so the finally is safe when the allocation
                // itself failed.
                Marshal.FreeHGlobal(zero);
            }

            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool LoadFromAnsiPath(AnsiString* dllPath)
        {
            sbyte* ptr = NativeMethods.GetCharacters(dllPath);
            Unload();
            HINSTANCE__* hInstance = NativeMethods.LoadLibraryExA(ptr, null, 0);
            hModule = hInstance;
            // Returns false when LoadLibraryEx fails; the handle is then null and IsValid is
            // false.
            return (nint) hInstance != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool LoadFromWidePath(WideString* dllPath)
        {
            char* ptr = NativeMethods.GetCharacters(dllPath);
            Unload();
            HINSTANCE__* hInstance = NativeMethods.LoadLibraryExW(ptr, null, 0);
            hModule = hInstance;
            return (nint) hInstance != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(char* dllPath)
        {
            Unload();
            HINSTANCE__* hInstance = NativeMethods.LoadLibraryExW(dllPath, null, 0);
            hModule = hInstance;
            return (nint) hInstance != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(char* dllPath, uint dwFlags)
        {
            Unload();
            HINSTANCE__* hInstance = NativeMethods.LoadLibraryExW(dllPath, null, dwFlags);
            hModule = hInstance;
            return (nint) hInstance != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(sbyte* dllPath)
        {
            Unload();
            HINSTANCE__* hInstance = NativeMethods.LoadLibraryExA(dllPath, null, 0);
            hModule = hInstance;
            return (nint) hInstance != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Load(sbyte* dllPath, uint dwFlags)
        {
            Unload();
            HINSTANCE__* hInstance = NativeMethods.LoadLibraryExA(dllPath, null, dwFlags);
            hModule = hInstance;
            return (nint) hInstance != 0;
        }

        public virtual unsafe IntPtr GetAddress(string symbolName)
        {
            return new IntPtr(GetNativeAddress(symbolName));
        }

        public unsafe void* GetAddress(sbyte* symbolName)
        {
            HINSTANCE__* hModule = this.hModule;
            // Returns null instead of calling GetProcAddress when no module is loaded.
            return hModule != null
                ? (void*) NativeMethods.GetProcAddress(hModule, symbolName)
                : (void*) null;
        }

        public unsafe void* GetNativeAddress(string symbolName)
        {
            IntPtr zero = IntPtr.Zero;
            void* result;
            try
            {
                // GetProcAddress takes ANSI names, so the symbol is marshalled as ANSI rather than
                // Unicode.
                zero = Marshal.StringToHGlobalAnsi(symbolName);
                result = GetAddress((sbyte*) ((void*) zero));
            }
            finally
            {
                Marshal.FreeHGlobal(zero);
            }

            return result;
        }

        public virtual unsafe void Unload()
        {
            HINSTANCE__* ptr = hModule;
            if (ptr == null)
            {
                return;
            }

            // Clearing the handle after FreeLibrary makes repeated Unload calls harmless.
            NativeMethods.FreeLibrary(ptr);
            hModule = null;
        }

        public virtual unsafe bool IsValid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return (nint) hModule != 0; }
        }

        public unsafe HINSTANCE__* NativeHandle => hModule;

        public virtual unsafe nint Handle => new IntPtr((void*) hModule);

        public virtual unsafe string LibraryPath
        {
            // Null when nothing is loaded.
            get { return NativeMethods.GetModuleFileName(hModule); }
            // Setter loads the given path with flags 0, releasing any previously loaded module.
            set { Load(value); }
        }

        /// <summary>
        /// Both the dispose and finalizer paths free the module handle.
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
            // Suppresses the finalizer so the handle is not freed a second time.
            GC.SuppressFinalize(this);
        }
    }
}
