/*
 * Loads modules and looks up their exports through NativeLibrary, and remembers the name each
 * handle was loaded from so GetModuleFileName can return it; the other routines free native
 * memory, copy native structs by value and read a native string's character pointer.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NativeRuntime;
using nsCYBEZO;

/// <summary>
/// Module-level native routines that the library calls: the loader ones are handed on to
/// NativeLibrary.
/// </summary>
internal static unsafe class NativeMethods
{
    /// <summary>
    /// The path each module handle was loaded from; a handle reused by a later load is overwritten.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, string> sModulePaths = new ConcurrentDictionary<IntPtr, string>();

    /// <summary>
    /// The file and flags arguments are ignored; the name is read up to its zero terminator.
    /// </summary>
    public static HINSTANCE__* LoadLibraryExW(char* fileName, void* file, uint flags)
    {
        return LoadLibrary(new string(fileName));
    }

    public static HINSTANCE__* LoadLibraryExA(sbyte* fileName, void* file, uint flags)
    {
        return LoadLibrary(new string(fileName));
    }

    private static HINSTANCE__* LoadLibrary(string fileName)
    {
        // On failure null comes back and nothing is recorded.
        if (!NativeLibrary.TryLoad(fileName, out IntPtr handle))
        {
            return null;
        }

        // Loading the same library twice can return the same handle, so this assignment overwrites
        // the stored name rather than adding a second entry.
        sModulePaths[handle] = fileName;
        return (HINSTANCE__*) handle;
    }

    public static string GetModuleFileName(HINSTANCE__* module)
    {
        // A null module, or a handle not loaded through LoadLibrary, yields null.
        return module != null && sModulePaths.TryGetValue((IntPtr) module, out string path) ? path : null;
    }

    public static void* GetProcAddress(HINSTANCE__* module, sbyte* procName)
    {
        // A missing export yields null instead of throwing.
        return NativeLibrary.TryGetExport((IntPtr) module, new string(procName), out IntPtr address)
            ? (void*) address
            : null;
    }

    public static int FreeLibrary(HINSTANCE__* module)
    {
        NativeLibrary.Free((IntPtr) module);
        return 1;
    }

    public static void delete(void* pointer)
    {
        NativeMemory.Free(pointer);
    }

    public static void Assign(NativeCopyHelperA* destination, NativeCopyHelperA* source)
    {
        *destination = *source;
    }

    public static void Assign(NativeCopyHelperB* destination, NativeCopyHelperB* source)
    {
        *destination = *source;
    }

    public static sbyte* GetCharacters(AnsiString* text)
    {
        return text->Characters;
    }

    public static char* GetCharacters(WideString* text)
    {
        return text->Characters;
    }
}
