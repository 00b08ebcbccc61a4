/*
 * Extends the module loader with a stack of arbitrary objects kept referenced alongside the loaded
 * library. On disposal or finalization it unloads the module, pops every held object, and then
 * lets the base class run its own cleanup, which finds the module already gone.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace nsQUARAVIK.nsClrUtility
{
    internal partial class DynamicLibraryWithDependencies : DynamicLibrary, IDynamicLibraryWithDependencies
    {
        /// <summary>
        /// Enumerates last-added first: built from [a, b, c] it yields c, b, a, because the Stack
        /// constructor pushes items in input order.
        /// </summary>
        private Stack<object> mDependencies;

        public DynamicLibraryWithDependencies(string dllPath, IEnumerable<object> dependencies)
            : base(dllPath)
        {
            InitDependencies(dependencies);
        }

        public DynamicLibraryWithDependencies(string dllPath)
            : base(dllPath)
        {
            InitDependencies();
        }

        public DynamicLibraryWithDependencies()
        {
            InitDependencies();
        }

        private void ReleaseOnFinalize()
        {
            Unload();
            RemoveDependencies();
        }

        private void ReleaseOnDispose()
        {
            Unload();
            RemoveDependencies();
        }

        public virtual void AddDependency(object dependency)
        {
            // Duplicates are allowed; the same object pushed twice is held twice.
            mDependencies.Push(dependency);
        }

        public virtual void AddDependencies(IEnumerable<object> dependencies)
        {
            foreach (var dependency in dependencies)
            {
                mDependencies.Push(dependency);
            }
        }

        public virtual IEnumerable<object> Dependencies
        {
            get { return mDependencies; }
            set
            {
                // Clears before adding, so assigning replaces the whole set; a null value empties
                // the stack and then throws in the foreach.
                RemoveDependencies();
                AddDependencies(value);
            }
        }

        private void RemoveDependencies()
        {
            if (mDependencies == null || mDependencies.Count <= 0)
                return;

            do
            {
                mDependencies.Pop();
            } while (mDependencies.Count > 0);
        }

        private void InitDependencies(IEnumerable<object> dependencies)
        {
            mDependencies = new Stack<object>(dependencies);
        }

        private void InitDependencies()
        {
            mDependencies = new Stack<object>();
        }

        /// <summary>
        /// The finally blocks make the base Dispose run even if releasing throws; its Unload is
        /// then a no-op because the handle was already cleared.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleaseOnDispose();
                }
                finally
                {
                    base.Dispose(true);
                }

                return;
            }

            try
            {
                ReleaseOnFinalize();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }
}
