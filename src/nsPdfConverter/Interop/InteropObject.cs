/*
 * Declares the base interop contracts: a typed Clone, disposable objects that compare for equality
 * and hand out weak references, and those references with a count and a liveness check.
 */
using System;

namespace nsQUARAVIK.nsPdfConverter.Interop
{
    public interface ICloneableOfType<T> : ICloneable
    {
        new T Clone();
    }

    public interface InteropObject : IDisposable, IEquatable<InteropObject>
    {
        ObjectWeakRef CreateWeakRef();
    }

    public interface ObjectWeakRef : IDisposable
    {
        ObjectWeakRef Clone();
        int RefCount { get; }
        bool IsAlive { get; }
        object Target { get; }
    }
}
