/*
 * Exposes the internal loader classes to outside callers only through their interfaces. Overloads
 * taking a path load that module at construction, and the parameterless ones return an instance
 * with nothing loaded.
 */
using System.Collections.Generic;

namespace nsQUARAVIK.nsClrUtility
{
    public static class Factory
    {
        public static IDynamicLibrary CreateDynamicLibrary(string dllPath)
        {
            return new DynamicLibrary(dllPath);
        }

        public static IDynamicLibrary CreateDynamicLibrary()
        {
            return new DynamicLibrary();
        }

        public static IDynamicLibraryWithDependencies CreateDynamicLibraryWithDependencies(string dllPath,
            IEnumerable<object> dependencies)
        {
            // The dependencies are copied into the object's own stack at construction.
            return new DynamicLibraryWithDependencies(dllPath, dependencies);
        }

        public static IDynamicLibraryWithDependencies CreateDynamicLibraryWithDependencies(string dllPath)
        {
            return new DynamicLibraryWithDependencies(dllPath);
        }

        public static IDynamicLibraryWithDependencies CreateDynamicLibraryWithDependencies()
        {
            return new DynamicLibraryWithDependencies();
        }
    }
}
