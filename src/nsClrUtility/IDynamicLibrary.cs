/*
 * Declares the contract for a native library wrapper that loads a library from a path, resolves
 * symbol addresses and exposes its handle and validity. A derived contract also keeps dependency
 * objects alongside the library.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Collections.Generic;

namespace nsQUARAVIK.nsClrUtility
{
    public interface IDynamicLibrary : IDisposable
    {
        /// <summary>
        /// U1 marshals the bool as a single byte rather than the default four-byte Win32 BOOL.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool Load(string dllPath);
        void Unload();
        IntPtr GetAddress(string symbolName);

        bool IsValid { [return: MarshalAs(UnmanagedType.U1)] get; }
        IntPtr Handle { get; }
        string LibraryPath { get; set; }
    }

    public interface IDynamicLibraryWithDependencies : IDynamicLibrary
    {
        void AddDependency(object dependency);
        void AddDependencies(IEnumerable<object> dependencies);
        IEnumerable<object> Dependencies { get; set; }
    }
}
